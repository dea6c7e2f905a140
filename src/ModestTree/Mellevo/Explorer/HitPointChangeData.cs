using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Overrides for one hit point within a state: its place, its behaviour towards the camera,
    /// the template it was made from and the changes to that template's layers. A null field
    /// keeps the value of an earlier state or the template.
    /// </summary>
    public class HitPointChangeData
    {
        public Pid Id;
        public string Name;

        public Vector3? Position;
        public Quaternion? Rotation;
        public Vector3? Scale;

        public bool? Enabled;
        public bool? EnabledInXr;
        public bool? FaceCamera;
        public bool? RenderOnTop;
        public bool? ScaleWithCameraDistance;
        public float? ScaleFactor;

        // Null for hit points made before templates, which show the three default layers
        public Guid? TemplateId;

        public List<HitPointLayerChangeDataBase> LayerChanges = new List<HitPointLayerChangeDataBase>();

        public static class Defaults
        {
            public static readonly Vector3 Position = Vector3.zero;
            public static readonly Quaternion Rotation = Quaternion.identity;
            public static readonly Vector3 Scale = Vector3.one;
        }

        public void Clear()
        {
            Id = default;
            Name = null;
            Position = null;
            Rotation = null;
            Scale = null;
            Enabled = null;
            EnabledInXr = null;
            FaceCamera = null;
            RenderOnTop = null;
            ScaleWithCameraDistance = null;
            ScaleFactor = null;
            TemplateId = null;
            LayerChanges.Clear();
        }

        /// <summary>
        /// Layers other over this hit point: only non-null values win. A layer change is merged
        /// into this hit point's change of the same layer, or into a new one, so the layers of
        /// other are never shared. Id is kept.
        /// </summary>
        public void Apply(HitPointChangeData other)
        {
            Name = other.Name ?? Name;
            Position = other.Position ?? Position;
            Rotation = other.Rotation ?? Rotation;
            Scale = other.Scale ?? Scale;
            Enabled = other.Enabled ?? Enabled;
            EnabledInXr = other.EnabledInXr ?? EnabledInXr;
            FaceCamera = other.FaceCamera ?? FaceCamera;
            RenderOnTop = other.RenderOnTop ?? RenderOnTop;
            ScaleWithCameraDistance = other.ScaleWithCameraDistance ?? ScaleWithCameraDistance;
            ScaleFactor = other.ScaleFactor ?? ScaleFactor;
            TemplateId = other.TemplateId ?? TemplateId;

            foreach (var otherLayer in other.LayerChanges)
            {
                var layer = LayerChanges.FirstOrDefault(
                    x => x.LayerId == otherLayer.LayerId && x.GetType() == otherLayer.GetType());

                if (layer == null)
                {
                    layer = (HitPointLayerChangeDataBase)Activator.CreateInstance(otherLayer.GetType());
                    layer.LayerId = otherLayer.LayerId;
                    LayerChanges.Add(layer);
                }

                layer.Apply(otherLayer);
            }
        }

        public class Serializer : Serializer<HitPointChangeData>
        {
            public override void SerializeConstructor(HitPointChangeData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("Name", value.Name);
                writer.Write("Position", value.Position);
                writer.Write("Rotation", value.Rotation);
                writer.Write("Scale", value.Scale);
                writer.Write("Enabled", value.Enabled);
                writer.Write("EnabledInXr", value.EnabledInXr);
                writer.Write("FaceCamera", value.FaceCamera);
                writer.Write("RenderOnTop", value.RenderOnTop);
                writer.Write("ScaleWithCameraDistance", value.ScaleWithCameraDistance);
                writer.Write("ScaleFactor", value.ScaleFactor);
                writer.Write("TemplateId", value.TemplateId);
                writer.Write("LayerChanges", value.LayerChanges);
            }

            public override HitPointChangeData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var value = new HitPointChangeData
                {
                    Id = reader.Read<Pid>("Id"),
                    Name = reader.Read<string>("Name"),
                    Position = reader.Read<Vector3?>("Position"),
                    Rotation = reader.Read<Quaternion?>("Rotation"),
                    Scale = reader.Read<Vector3?>("Scale"),
                    Enabled = reader.Read<bool?>("Enabled"),
                    EnabledInXr = reader.Read<bool?>("EnabledInXr"),
                    FaceCamera = reader.Read<bool?>("FaceCamera"),
                    RenderOnTop = reader.Read<bool?>("RenderOnTop"),
                    ScaleWithCameraDistance = reader.Read<bool?>("ScaleWithCameraDistance"),
                    ScaleFactor = reader.Read<float?>("ScaleFactor"),
                    TemplateId = reader.Read<Guid?>("TemplateId"),
                };

                // A missing list keeps the empty one, so callers can always add to it.
                value.LayerChanges = reader.Read<List<HitPointLayerChangeDataBase>>("LayerChanges") ?? value.LayerChanges;
                return value;
            }
        }
    }
}
