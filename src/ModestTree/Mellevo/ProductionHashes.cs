/*
 * Holds a map from path strings to hash strings and persists it as one dictionary value named
 * "PathHashLookup", rebuilding a new instance on read.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ProductionHashes
    {
        public Dictionary<string, string> PathHashLookup;

        public class Serializer : Serializer<ProductionHashes>
        {
            public override void SerializeConstructor(ProductionHashes value, ISerializationWriter writer)
            {
                writer.Write("PathHashLookup", value.PathHashLookup);
            }

            /// <summary>
            /// The version is ignored, and whatever dictionary the reader returns becomes the
            /// lookup.
            /// </summary>
            public override ProductionHashes DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new ProductionHashes()
                {
                    PathHashLookup = reader.Read<Dictionary<string, string>>("PathHashLookup"),
                };
            }
        }
    }
}
