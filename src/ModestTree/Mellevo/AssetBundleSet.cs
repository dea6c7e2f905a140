/*
 * Holds one AssetBundleData per target platform and persists them with a nested SerializerSimple.
 * That serializer writes each platform field under its own name and reads each one back by that
 * name into an existing instance.
 */
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class AssetBundleSet
    {
        public AssetBundleData Pc;
        public AssetBundleData Android;
        public AssetBundleData Ios;
        public AssetBundleData WebGl;
        public AssetBundleData Wsa;
        public AssetBundleData OculusQuest;

        public class Serializer : SerializerSimple<AssetBundleSet>
        {
            public override void SerializeContents(AssetBundleSet value, ISerializationWriter writer)
            {
                writer.Write("Pc", value.Pc);
                writer.Write("Android", value.Android);
                writer.Write("Ios", value.Ios);
                writer.Write("WebGl", value.WebGl);
                writer.Write("Wsa", value.Wsa);
                writer.Write("OculusQuest", value.OculusQuest);
            }

            /// <summary>
            /// The version argument is not consulted, so every field is read by name each time.
            /// These keys must stay identical to those in SerializeContents, because a renamed key
            /// no longer finds data stored under the old one.
            /// </summary>
            public override void DeserializeContents(AssetBundleSet value, int version, ISerializationReader reader)
            {
                value.Pc = reader.Read<AssetBundleData>("Pc");
                value.Android = reader.Read<AssetBundleData>("Android");
                value.Ios = reader.Read<AssetBundleData>("Ios");
                value.WebGl = reader.Read<AssetBundleData>("WebGl");
                value.Wsa = reader.Read<AssetBundleData>("Wsa");
                value.OculusQuest = reader.Read<AssetBundleData>("OculusQuest");
            }
        }
    }
}
