/*
 * Reports one scene object's position and rotation together with the sending user id and an
 * IsDummy flag, identifying the object by a string Id rather than a Pid. The serializer writes the
 * five fields by name and the reader restores them by the same keys.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class SceneObjectUpdateMessage
    {
        public string Id;
        public string UserId;
        public bool IsDummy;
        public Vector3 Position;
        public Quaternion Rotation;

        public class Serializer : Serializer<SceneObjectUpdateMessage>
        {
            public override void SerializeConstructor(SceneObjectUpdateMessage value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("UserId", value.UserId);
                writer.Write("IsDummy", value.IsDummy);
                writer.Write("Position", value.Position);
                writer.Write("Rotation", value.Rotation);
            }

            /// <summary>
            /// Version is ignored; Rotation is stored as a full Quaternion, not Euler angles, so no
            /// conversion happens on either side.
            /// </summary>
            public override SceneObjectUpdateMessage DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                return new SceneObjectUpdateMessage
                {
                    Id = reader.Read<string>("Id"),
                    UserId = reader.Read<string>("UserId"),
                    IsDummy = reader.Read<bool>("IsDummy"),
                    Position = reader.Read<Vector3>("Position"),
                    Rotation = reader.Read<Quaternion>("Rotation"),
                };
            }
        }
    }
}
