#if MODEST_EXPLORER
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public struct BeaconViewData
    {
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public bool ShowLights;

        public float AreaRadius;
        public float PillarHeight;

		#region Serializer

		public class Serializer : StructSerializer<BeaconViewData>
        {
            public override void SerializeConstructor(ref BeaconViewData value, ModestTree.Util.ISerializationWriter writer)
            {
                writer.Write("Position", value.LocalPosition);
                writer.Write("Rotation", value.LocalRotation);
                writer.Write("ShowLights", value.ShowLights);
                writer.Write("AreaRadius", value.AreaRadius);
                writer.Write("PillarHeight", value.PillarHeight);
            }

            public override void DeserializeConstructor(out BeaconViewData value, int version, ModestTree.Util.ISerializationReader reader)
            {
                value.LocalPosition = reader.Read<Vector3>("Position", false);
                value.LocalRotation = reader.Read<Quaternion>("Rotation", false);
                value.ShowLights = reader.Read<bool>("ShowLights", false);
                value.AreaRadius = reader.Read<float>("AreaRadius", false);
                value.PillarHeight = reader.Read<float>("PillarHeight", false);
            }
        }

		#endregion
    }
}
#endif
