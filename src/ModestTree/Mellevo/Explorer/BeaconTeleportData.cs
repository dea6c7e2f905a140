#if MODEST_EXPLORER
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public struct BeaconTeleportData
    {
        public string UserId;
        public Vector3 Position;
        public Vector3 LookAt;

		#region Serializer

		public class Serializer : StructSerializer<BeaconTeleportData>
        {
            public override void SerializeConstructor(ref BeaconTeleportData value, ModestTree.Util.ISerializationWriter writer)
            {
                writer.Write("Username", value.UserId);
                writer.Write("Position", value.Position);
                writer.Write("LookAt", value.LookAt);
            }

            public override void DeserializeConstructor(out BeaconTeleportData value, int version, ModestTree.Util.ISerializationReader reader)
            {
                value.UserId = reader.Read<string>("Username", false);
                value.Position = reader.Read<Vector3>("Position", false);
                value.LookAt = reader.Read<Vector3>("LookAt", false);
            }
        }

		#endregion
    }
}
#endif
