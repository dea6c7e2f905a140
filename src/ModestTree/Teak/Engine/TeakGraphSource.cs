/*
 * Identifies one node inside a graph asset as an ISource by pairing the asset and node Guids with
 * optional display text. It provides value equality and hashing over the two Guids. A nested
 * serializer writes and rebuilds all three fields.
 */
using System;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using UnityEngine.Assertions;

namespace ModestTree.Teak.Engine
{
    public class TeakGraphSource : ISource, IEquatable<ISource>
    {
        public readonly Guid AssetKey;
        public readonly Guid Node;
        public readonly string Text;

        public TeakGraphSource(Guid assetKey, Guid node, string text)
        {
            AssetKey = assetKey;
            Node = node;
            Text = text;
        }

        public override int GetHashCode()
        {
            // Only the two Guids feed the hash, matching Equals, so Text never affects it.
            return (unchecked(17 * 23) + AssetKey.GetHashCode()) * 23 + Node.GetHashCode();
        }

        public override bool Equals(object other)
        {
            return Equals(other as TeakGraphSource);
        }

        public bool Equals(ISource other)
        {
            return Equals(other as TeakGraphSource);
        }

        public bool Equals(TeakGraphSource other)
        {
            // Two sources naming the same asset and node are equal even when their Text differs.
            return other != null && other.AssetKey == AssetKey && other.Node == Node;
        }

        public override string ToString()
        {
            // A null Text is shown as "unknown", followed by the asset and node Guids.
            return string.Format("{0} in {1}:{2}", Text ?? "unknown", AssetKey, Node);
        }

        public class Serializer : ModestTree.Util.Serializer<TeakGraphSource>
        {
            public override void SerializeConstructor(TeakGraphSource value, ISerializationWriter writer)
            {
                writer.Write("AssetKey", value.AssetKey);
                writer.Write("Node", value.Node);
                writer.Write("Text", value.Text);
            }

            public override TeakGraphSource DeserializeConstructor(int version, ISerializationReader reader)
            {
                // Names match those written in SerializeConstructor, and the version argument is
                // not used.
                return new TeakGraphSource(
                    reader.Read<Guid>("AssetKey"),
                    reader.Read<Guid>("Node"),
                    reader.Read<string>("Text"));
            }
        }
    }
}
