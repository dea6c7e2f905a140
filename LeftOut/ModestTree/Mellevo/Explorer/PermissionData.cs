/*
 * Carries a fixed set of on/off permission flags together with a serializer that stores each one
 * by name. Every flag is a plain bool rather than a nullable one, so there is no unset state. A
 * new instance has all ten flags false, and deserialization reads each flag back as bool.
 */
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class PermissionData
    {
        public bool DrawingEnabled;
        public bool ChangeSlidesEnabled;
        public bool ShowSlideContentEnabled;
        public bool PlayAnimationsEnabled;
        public bool ChangePresenterEnabled;
        public bool KickUserEnabled;
        public bool MuteUserEnabled;
        public bool InviteCancelInviteEnabled;
        public bool ChangeLessonEnabled;
        public bool SceneObjectInteractionEnabled;

        public class PermissionsSerializer : Serializer<PermissionData>
        {
            /// <summary>
            /// Writes the ten flags in declaration order, each under a key spelled exactly like its
            /// field. The read side below looks them up with the same strings, so a key changed on
            /// one side only no longer matches the other.
            /// </summary>
            public override void SerializeConstructor(PermissionData permissions, ISerializationWriter writer)
            {
                writer.Write("DrawingEnabled", permissions.DrawingEnabled);
                writer.Write("ChangeSlidesEnabled", permissions.ChangeSlidesEnabled);
                writer.Write("ShowSlideContentEnabled", permissions.ShowSlideContentEnabled);
                writer.Write("PlayAnimationsEnabled", permissions.PlayAnimationsEnabled);
                writer.Write("ChangePresenterEnabled", permissions.ChangePresenterEnabled);
                writer.Write("KickUserEnabled", permissions.KickUserEnabled);
                writer.Write("MuteUserEnabled", permissions.MuteUserEnabled);
                writer.Write("InviteCancelInviteEnabled", permissions.InviteCancelInviteEnabled);
                writer.Write("ChangeLessonEnabled", permissions.ChangeLessonEnabled);
                writer.Write("SceneObjectInteractionEnabled", permissions.SceneObjectInteractionEnabled);
            }

            /// <summary>
            /// Builds a fresh instance from the reader rather than filling an existing one, so the
            /// result shares nothing with any earlier PermissionData.
            /// </summary>
            public override PermissionData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new PermissionData
                {
                    DrawingEnabled = reader.Read<bool>("DrawingEnabled"),
                    ChangeSlidesEnabled = reader.Read<bool>("ChangeSlidesEnabled"),
                    ShowSlideContentEnabled = reader.Read<bool>("ShowSlideContentEnabled"),
                    PlayAnimationsEnabled = reader.Read<bool>("PlayAnimationsEnabled"),
                    ChangePresenterEnabled = reader.Read<bool>("ChangePresenterEnabled"),
                    KickUserEnabled = reader.Read<bool>("KickUserEnabled"),
                    MuteUserEnabled = reader.Read<bool>("MuteUserEnabled"),
                    InviteCancelInviteEnabled = reader.Read<bool>("InviteCancelInviteEnabled"),
                    ChangeLessonEnabled = reader.Read<bool>("ChangeLessonEnabled"),
                    SceneObjectInteractionEnabled = reader.Read<bool>("SceneObjectInteractionEnabled")
                };
            }
        }
    }
}
