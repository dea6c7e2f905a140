/*
 * Describes one asset bundle: its name, a list of transform names, a Guid key, and whether it
 * holds a scene or a prefab. The nested Serializer writes these four fields under fixed string
 * keys and reads them back by the same keys, so changing a key on only one side would stop stored
 * values from loading.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class AssetBundleData
    {
        public enum ModelTypes
        {
            /// <summary>
            /// None is the first member, so a newly constructed AssetBundleData reports ModelType
            /// None until it is assigned.
            /// </summary>
            None,
            Scene,
            Prefab,
        }

        public string BundleName;
        public string[] TransformNames;
        public Guid BundleKey;
        public ModelTypes ModelType;

        public class Serializer : SerializerSimple<AssetBundleData>
        {
            public override void SerializeContents(
                AssetBundleData value, ISerializationWriter writer)
            {
                writer.Write("BundleName", value.BundleName);
                writer.Write("TransformNames", value.TransformNames);
                writer.Write("BundleKey", value.BundleKey);
                writer.Write("ModelType", value.ModelType);
            }

            public override void DeserializeContents(
                AssetBundleData value, int version, ISerializationReader reader)
            {
                value.BundleName = reader.Read<string>("BundleName");
                value.TransformNames = reader.Read<string[]>("TransformNames");
                value.BundleKey = reader.Read<Guid>("BundleKey");
                value.ModelType = reader.Read<ModelTypes>("ModelType");
            }
        }
    }
}
