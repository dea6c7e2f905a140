/*
 * Adds serialization to scene object change data. NetworkSerializer writes twelve inherited
 * members under string keys, and DeserializeConstructor builds a new instance by reading the same
 * keys back. Most of the members are nullable value types, so each one can be carried as either a
 * value or null. The writer and the reader must agree on every key name and type.
 */
using ModestTree;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class NetworkSceneObjectChangeData : SceneObjectChangeData
    {
        public class NetworkSerializer : Serializer<NetworkSceneObjectChangeData>
        {
            public override void SerializeConstructor(
                NetworkSceneObjectChangeData value, ISerializationWriter writer)
            {
                // The keys follow the same order as the reader's object initializer, so a new
                // member needs both a Write here and a matching Read below.
                writer.Write("Id", value.Id);
                writer.Write("OffsetPosition", value.OffsetPosition);
                writer.Write("OffsetRotation", value.OffsetRotation);
                writer.Write("OffsetScale", value.OffsetScale);
                writer.Write("OverlayType", value.OverlayType);
                writer.Write("OverlayColor", value.OverlayColor);
                writer.Write("Intensity", value.Intensity);
                writer.Write("Opacity", value.Opacity);
                writer.Write("IsVisible", value.IsVisible);
                writer.Write("IsHighlighted", value.IsHighlighted);
                writer.Write("AnimationData", value.AnimationData);
                writer.Write("ExpandData", value.ExpandData);
            }

            public override NetworkSceneObjectChangeData DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                // Each Read asks for the declared type of the member it fills, such as Quaternion?
                // for OffsetRotation or OverlayTypes? for OverlayType, so a null written for that
                // key can come back as null.
                return new NetworkSceneObjectChangeData
                {
                    Id = reader.Read<Pid>("Id"),
                    OffsetPosition = reader.Read<Vector3?>("OffsetPosition"),
                    OffsetRotation = reader.Read<Quaternion?>("OffsetRotation"),
                    OffsetScale = reader.Read<Vector3?>("OffsetScale"),
                    OverlayType = reader.Read<OverlayTypes?>("OverlayType"),
                    OverlayColor = reader.Read<Color?>("OverlayColor"),
                    Intensity = reader.Read<float?>("Intensity"),
                    Opacity = reader.Read<float?>("Opacity"),
                    IsVisible = reader.Read<bool?>("IsVisible"),
                    IsHighlighted = reader.Read<bool?>("IsHighlighted"),
                    AnimationData =  reader.Read<AnimationData>("AnimationData"),
                    ExpandData = reader.Read<ExpandData>("ExpandData")
                };
            }
        }
    }
}
