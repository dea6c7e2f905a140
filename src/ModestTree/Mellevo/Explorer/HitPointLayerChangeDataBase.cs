using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Overrides for one layer of a hit point within a state; the layer is named by LayerId and a
    /// null field keeps the value of the template or an earlier state.
    /// </summary>
    public abstract class HitPointLayerChangeDataBase
    {
        public Guid LayerId;
        public string LayerName;
        public bool? IsVisible;
        public int? LayerOrder;

        /// <summary>
        /// Layers other over this layer: only non-null values win. LayerId is kept.
        /// </summary>
        public virtual void Apply(HitPointLayerChangeDataBase other)
        {
            LayerName = other.LayerName ?? LayerName;
            IsVisible = other.IsVisible ?? IsVisible;
            LayerOrder = other.LayerOrder ?? LayerOrder;
        }

        // The concrete layer serializers write and read the fields of their bases through these.
        protected static void WriteLayer(HitPointLayerChangeDataBase value, ISerializationWriter writer)
        {
            writer.Write("LayerId", value.LayerId);
            writer.Write("LayerName", value.LayerName);
            writer.Write("IsVisible", value.IsVisible);
            writer.Write("LayerOrder", value.LayerOrder);
        }

        protected static void ReadLayer(HitPointLayerChangeDataBase value, ISerializationReader reader)
        {
            value.LayerId = reader.Read<Guid>("LayerId");
            value.LayerName = reader.Read<string>("LayerName");
            value.IsVisible = reader.Read<bool?>("IsVisible");
            value.LayerOrder = reader.Read<int?>("LayerOrder");
        }

        public class Serializer : Serializer<HitPointLayerChangeDataBase>
        {
            // Registered so that lists of layers can resolve their element serializers; only the
            // concrete layer serializers build or write an instance.
            public override void SerializeConstructor(HitPointLayerChangeDataBase value, ISerializationWriter writer)
            {
                throw new NotSupportedException("Cannot serialize abstract class HitPointLayerChangeDataBase");
            }

            public override HitPointLayerChangeDataBase DeserializeConstructor(int version, ISerializationReader reader)
            {
                throw new NotSupportedException("Cannot deserialize abstract class HitPointLayerChangeDataBase");
            }
        }
    }
}
