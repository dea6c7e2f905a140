/*
 * Carries ten on/off permission flags and a serializer that writes and reads every flag by name,
 * with no version checks, so each stored record is expected to contain all ten keys.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class PermissionData
    {
        /// <summary>
        /// Plain booleans, so a new instance starts with every permission false until set or
        /// deserialized.
        /// </summary>
        public bool DrawingEnabled;
        public bool ChangeStatesEnabled;
        public bool ShowStateContentEnabled;
        public bool PlayAnimationsEnabled;
        public bool ChangePresenterEnabled;
        public bool KickUserEnabled;
        public bool MuteUserEnabled;
        public bool InviteCancelInviteEnabled;
        public bool ChangeLessonEnabled;
        public bool SceneObjectInteractionEnabled;

        public class PermissionsSerializer : Serializer<PermissionData>
        {
            public override void SerializeConstructor(PermissionData permissions, ISerializationWriter writer)
            {
                writer.Write("DrawingEnabled", permissions.DrawingEnabled);
                // ChangeStatesEnabled and ShowStateContentEnabled are stored under
                // "ChangeSlidesEnabled" and "ShowSlideContentEnabled"; the reader uses the same
                // keys, so changing one side alone would stop those flags round-tripping.
                writer.Write("ChangeSlidesEnabled", permissions.ChangeStatesEnabled);
                writer.Write("ShowSlideContentEnabled", permissions.ShowStateContentEnabled);
                writer.Write("PlayAnimationsEnabled", permissions.PlayAnimationsEnabled);
                writer.Write("ChangePresenterEnabled", permissions.ChangePresenterEnabled);
                writer.Write("KickUserEnabled", permissions.KickUserEnabled);
                writer.Write("MuteUserEnabled", permissions.MuteUserEnabled);
                writer.Write("InviteCancelInviteEnabled", permissions.InviteCancelInviteEnabled);
                writer.Write("ChangeLessonEnabled", permissions.ChangeLessonEnabled);
                writer.Write("SceneObjectInteractionEnabled", permissions.SceneObjectInteractionEnabled);
            }

            /// <summary>
            /// The version argument is not consulted, so a flag added here without a version check
            /// would have to exist in every stored record.
            /// </summary>
            public override PermissionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var permission = new PermissionData();
                permission.DrawingEnabled = reader.Read<bool>("DrawingEnabled");
                permission.ChangeStatesEnabled = reader.Read<bool>("ChangeSlidesEnabled");
                permission.ShowStateContentEnabled = reader.Read<bool>("ShowSlideContentEnabled");
                permission.PlayAnimationsEnabled = reader.Read<bool>("PlayAnimationsEnabled");
                permission.ChangePresenterEnabled = reader.Read<bool>("ChangePresenterEnabled");
                permission.KickUserEnabled = reader.Read<bool>("KickUserEnabled");
                permission.MuteUserEnabled = reader.Read<bool>("MuteUserEnabled");
                permission.InviteCancelInviteEnabled = reader.Read<bool>("InviteCancelInviteEnabled");
                permission.ChangeLessonEnabled = reader.Read<bool>("ChangeLessonEnabled");
                permission.SceneObjectInteractionEnabled = reader.Read<bool>("SceneObjectInteractionEnabled");

                return permission;
            }
        }
    }
}
