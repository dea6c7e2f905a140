/*
 * Stores one asset for the file itself and further assets keyed by local path, looks them up by
 * path or Guid, compares two instances and serializes them. Path keys sort and match without
 * regard to case, which lets Equals compare two instances position by position. The nested
 * Serializer writes Self and then the assets, and reads them back in that order.
 */
namespace ModestTree.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using ModestTree.Util;
    using System.Linq;

    public class MetaFile
    {
        public MetaFile()
        {
            Self = new MetaAsset();
            Assets = new SortedList<string, MetaAsset>(StringComparer.OrdinalIgnoreCase);
        }

        public MetaAsset Self
        {
            get;
            private set;
        }

        public SortedList<string, MetaAsset> Assets
        {
            get;
            private set;
        }

        public MetaAsset GetAsset(string localPath)
        {
            // An empty path stands for the file itself; any other path not in Assets yields null,
            // because TryGetValue leaves asset at its default.
            if (localPath == "")
            {
                return Self;
            }

            MetaAsset asset;
            Assets.TryGetValue(localPath, out asset);

            return asset;
        }

        public MetaAsset GetAsset(Guid assetKey)
        {
            if (Self.Key == assetKey)
            {
                return Self;
            }

            // Self is checked first, then Assets is scanned in key order, so a lookup by Guid
            // costs a linear pass.
            return Assets.Values.Where(cur => cur.Key == assetKey).FirstOrDefault();
        }

        public static bool Equals(MetaFile lhs, MetaFile rhs)
        {
            if (lhs == rhs)
            {
                return true;
            }
            else if (lhs == null || rhs == null)
            {
                return false;
            }

            if (!MetaAsset.Equals(lhs.Self, rhs.Self) || lhs.Assets.Count != rhs.Assets.Count)
            {
                return false;
            }

            for (int i = 0; i < lhs.Assets.Count; ++i)
            {
                // Both lists sort keys the same way, so equal indices pair up; the key test itself
                // is ordinal and case-sensitive.
                if (lhs.Assets.Keys[i] != rhs.Assets.Keys[i] || !MetaAsset.Equals(lhs.Assets.Values[i], rhs.Assets.Values[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public class Serializer : SerializerSimple<MetaFile>
        {
            public override void SerializeContents(MetaFile value, ISerializationWriter writer)
            {
                writer.Write("Self", value.Self);
                writer.WriteSet<KeyValuePair<string, MetaAsset>>("Asset", value.Assets);
            }

            public override void DeserializeContents(MetaFile value, int version, ISerializationReader reader)
            {
                value.Self = reader.Read<MetaAsset>("Self", allowNull: false);
                // Adds into the list the constructor created rather than replacing it.
                value.Assets.AddRange(reader.ReadSet<KeyValuePair<string, MetaAsset>>("Asset", allowNull: false));
            }
        }
    }
}
