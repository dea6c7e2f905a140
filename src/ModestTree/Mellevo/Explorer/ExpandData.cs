/*
 * Holds optional settings for pulling a model apart: whether expansion is on, which method moves
 * the parts, how far, about which point, and a per-axis cull vector. Every field is nullable, so
 * an instance can be a partial override. Apply layers one instance over another, and
 * PopulateFromExpandData turns a possibly partial instance into a fully filled one using Defaults.
 * Two serializers write and read the same five named fields and differ only in how they read
 * versioned data.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ExpandData
    {
        /// <summary>
        /// A null field means not set here. Apply then leaves the target's value alone, and
        /// PopulateFromExpandData falls back to Defaults.
        /// </summary>
        public bool? ExpandEnabled;
        public ExpansionMethods? ExpansionMethod;
        public float? ExpandPercent;
        public Vector3? ExpandPoint;
        public Vector3? ExpandAxisCull;

        /// <summary>
        /// Overlays other onto this instance. Each field other sets wins, and each null in other
        /// keeps the current value. E.g. with this.ExpandPercent = 0.5 and other.ExpandPercent =
        /// null, ExpandPercent stays 0.5, while a set other.ExpandPoint replaces ExpandPoint. A
        /// null other changes nothing.
        /// </summary>
        public void Apply(ExpandData other)
        {
            if (other == null)
                return;

            ExpandEnabled = other.ExpandEnabled ?? ExpandEnabled;
            ExpansionMethod = other.ExpansionMethod ?? ExpansionMethod;
            ExpandPercent = other.ExpandPercent ?? ExpandPercent;
            ExpandPoint = other.ExpandPoint ?? ExpandPoint;
            ExpandAxisCull = other.ExpandAxisCull ?? ExpandAxisCull;
        }

        /// <summary>
        /// Resets every field to unset, so a later Apply or PopulateFromExpandData treats this
        /// instance as having no overrides.
        /// </summary>
        public void Clear()
        {
            ExpansionMethod = null;
            ExpandPercent = null;
            ExpandPoint = null;
            ExpandAxisCull = null;
            ExpandEnabled = null;
        }

        /// <summary>
        /// Overwrites all five fields of data, taking each from sourceData where it is set there
        /// and from Defaults otherwise; data's previous contents are not consulted. A null
        /// sourceData yields all defaults, e.g. ExpandPercent 0 and ExpandAxisCull (1,1,1). data
        /// itself must not be null.
        /// </summary>
        public static void PopulateFromExpandData
            (ExpandData data, ExpandData sourceData)
        {
            data.ExpansionMethod = sourceData != null &&
                sourceData.ExpansionMethod.HasValue
                    ? sourceData.ExpansionMethod.Value
                    : Defaults.ExpansionMethod;

            data.ExpandPercent = sourceData != null &&
                sourceData.ExpandPercent.HasValue
                    ? sourceData.ExpandPercent.Value
                    : Defaults.ExpandPercent;

            data.ExpandPoint = sourceData != null &&
                sourceData.ExpandPoint.HasValue
                    ? sourceData.ExpandPoint.Value
                    : Defaults.ExpandPoint;

            data.ExpandAxisCull = sourceData != null &&
                sourceData.ExpandAxisCull.HasValue
                    ? sourceData.ExpandAxisCull.Value
                    : Defaults.ExpandAxisCull;

            data.ExpandEnabled = sourceData != null &&
                sourceData.ExpandEnabled.HasValue
                    ? sourceData.ExpandEnabled.Value
                    : Defaults.ExpandEnabled;
        }

        /// <summary>
        /// Writes and reads the five fields under fixed names and ignores the version, so both ends
        /// must agree on the field set.
        /// </summary>
        public class NetworkSerializer: Serializer<ExpandData>
        {
            public override void SerializeConstructor(ExpandData value, ISerializationWriter writer)
            {
                writer.Write("ExpandEnabled", value.ExpandEnabled);
                writer.Write("ExpansionMethod", value.ExpansionMethod);
                writer.Write("ExpandPercent", value.ExpandPercent);
                writer.Write("ExpandPoint", value.ExpandPoint);
                writer.Write("ExpandAxisCull", value.ExpandAxisCull);
            }

            public override ExpandData DeserializeConstructor
                (int version, ISerializationReader reader)
            {
                var data = new ExpandData();

                data.ExpandEnabled = reader.Read<bool?>("ExpandEnabled");
                data.ExpansionMethod = reader.Read<ExpansionMethods?>("ExpansionMethod");
                data.ExpandPercent = reader.Read<float?>("ExpandPercent");
                data.ExpandPoint = reader.Read<Vector3?>("ExpandPoint");
                data.ExpandAxisCull = reader.Read<Vector3?>("ExpandAxisCull");

                return data;
            }
        }

        public class Serializer: Serializer<ExpandData>
        {
            public override void SerializeConstructor(ExpandData value, ISerializationWriter writer)
            {
                writer.Write("ExpandEnabled", value.ExpandEnabled);
                writer.Write("ExpansionMethod", value.ExpansionMethod);
                writer.Write("ExpandPercent", value.ExpandPercent);
                writer.Write("ExpandPoint", value.ExpandPoint);
                writer.Write("ExpandAxisCull", value.ExpandAxisCull);
            }

            public override ExpandData DeserializeConstructor
                (int version, ISerializationReader reader)
            {
                var data = new ExpandData();

                // Below Version159_RemovedExplodeMethods the reader is not asked for ExpandEnabled
                // and expansion is forced on. From that version on, ExpandEnabled is read like the
                // other fields.
                if(version < ModestTree.Util.SerializationVersions.Version159_RemovedExplodeMethods)
                    data.ExpandEnabled = true;
                else
                    data.ExpandEnabled = reader.Read<bool?>("ExpandEnabled");

                data.ExpansionMethod = reader.Read<ExpansionMethods?>("ExpansionMethod");
                data.ExpandPercent = reader.Read<float?>("ExpandPercent");
                data.ExpandPoint = reader.Read<Vector3?>("ExpandPoint");
                data.ExpandAxisCull = reader.Read<Vector3?>("ExpandAxisCull");

                return data;
            }
        }

        /// <summary>
        /// Fallbacks used by PopulateFromExpandData. These are plain static fields, not readonly,
        /// so assigning one changes the result of every later populate call.
        /// </summary>
        public static class Defaults
        {
            public static bool ExpandEnabled =
                false;

            public static ExpansionMethods ExpansionMethod =
                ExpansionMethods.RendererToCenterOfModel;

            public static float ExpandPercent =
                0;

            public static Vector3 ExpandPoint =
                Vector3.zero;

            public static Vector3 ExpandAxisCull =
                Vector3.one;
        }

        public enum ExpansionMethods
        {
            TransformToCenterOfModel,
            TransformToParentTransform,
            RendererToParentRenderer,
            RendererToCenterOfModel,
            RendererToRootTransform,
            TransformToRootTransform,
            TransformToPoint,
            RendererToPoint,

            // The explode-about-a-point methods under the names the newer menu uses
            SimpleExplodeCenter = TransformToPoint,
            SimpleExplodeCenterRandom = RendererToPoint,
        }

        /// <summary>
        /// Display text for the eight base methods. The two aliases share the values of
        /// TransformToPoint and RendererToPoint, so looking one up returns that method's text, and
        /// listing them as extra keys would throw a duplicate-key error.
        /// </summary>
        public static readonly IReadOnlyDictionary<ExpansionMethods, string>
            ReadableExpansionMethods = new Dictionary<ExpansionMethods,string>()
        {
            { ExpansionMethods.TransformToCenterOfModel, "Pivot to Center of Model" },
            { ExpansionMethods.RendererToCenterOfModel, "Center to Center of Model" },
            { ExpansionMethods.TransformToParentTransform, "Pivot to Parent Pivot" },
            { ExpansionMethods.RendererToParentRenderer, "Center to Parent Center" },
            { ExpansionMethods.RendererToRootTransform, "Center to Root Pivot" },
            { ExpansionMethods.TransformToRootTransform, "Pivot to Root Pivot" },
            { ExpansionMethods.TransformToPoint, "Pivot to World Point" },
            { ExpansionMethods.RendererToPoint, "Center to World Point"},
        };
    }
}
