using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// One layer of a hit point template. A hit point made from the template takes these values
    /// for the fields its layer change leaves unset; the layer's place in the template's list is
    /// its default order.
    /// </summary>
    public abstract class HitPointTemplateLayerDataBase
    {
        public Guid LayerId;
        public string LayerName;
        public bool IsVisible = HitPointDefaults.LayerBase.IsVisible;

        // The concrete layer serializers write and read the fields of their bases through these.
        protected static void WriteLayer(HitPointTemplateLayerDataBase value, ISerializationWriter writer)
        {
            writer.Write("LayerId", value.LayerId);
            writer.Write("LayerName", value.LayerName);
            writer.Write("IsVisible", value.IsVisible);
        }

        protected static void ReadLayer(HitPointTemplateLayerDataBase value, ISerializationReader reader)
        {
            value.LayerId = reader.Read<Guid>("LayerId");
            value.LayerName = reader.Read<string>("LayerName");
            reader.Read("IsVisible", ref value.IsVisible);
        }

        public class Serializer : Serializer<HitPointTemplateLayerDataBase>
        {
            // Registered so that lists of template layers can resolve their element serializers;
            // only the concrete layer serializers build or write an instance.
            public override void SerializeConstructor(HitPointTemplateLayerDataBase value, ISerializationWriter writer)
            {
                throw new NotSupportedException("Cannot serialize abstract class HitPointTemplateLayerDataBase");
            }

            public override HitPointTemplateLayerDataBase DeserializeConstructor(int version, ISerializationReader reader)
            {
                throw new NotSupportedException("Cannot deserialize abstract class HitPointTemplateLayerDataBase");
            }
        }
    }
}
