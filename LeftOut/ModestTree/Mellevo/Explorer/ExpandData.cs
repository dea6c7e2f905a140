/*
 * Holds optional settings for an expansion, meaning the method plus a percent, a point and an axis
 * cull vector, with null meaning unset. Apply layers another instance over it and Clear resets it.
 * ReadableExpansionMethods gives a display label for each method, and the Serializer stores the
 * four fields under string keys.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ExpandData
    {
        public ExpansionMethods? ExpansionMethod;
        public float? ExpandPercent;
        public Vector3? ExpandPoint;
        public Vector3? ExpandAxisCull;

        /// <summary>
        /// Holds an entry for each of the eight ExpansionMethods members, listed in pairs rather
        /// than in enum order; Transform methods read as Pivot and Renderer methods as Center.
        /// Indexing with a member that has no entry throws KeyNotFoundException, so a new enum
        /// member needs a label here.
        /// </summary>
        public static readonly IReadOnlyDictionary<ExpansionMethods, string> ReadableExpansionMethods = new Dictionary<ExpansionMethods, string>()
        {
            {ExpansionMethods.TransformToCenterOfModel, "Pivot to Center of Model" },
            {ExpansionMethods.RendererToCenterOfModel, "Center to Center of Model"},

            {ExpansionMethods.TransformToParentTransform, "Pivot to Parent Pivot"},
            {ExpansionMethods.RendererToParentRenderer, "Center to Parent Center"},

            {ExpansionMethods.RendererToRootTransform, "Center to Root Pivot"},
            {ExpansionMethods.TransformToRootTransform, "Pivot to Root Pivot"},

            {ExpansionMethods.TransformToPoint, "Pivot to World Point"},
            {ExpansionMethods.RendererToPoint, "Center to World Point"},
        };

        /// <summary>
        /// The values follow declaration order, from 0 for TransformToCenterOfModel to 7 for
        /// RendererToPoint, so inserting a member shifts every later value.
        /// </summary>
        public enum ExpansionMethods
        {
            TransformToCenterOfModel,
            TransformToParentTransform,
            RendererToParentRenderer,
            RendererToCenterOfModel,
            RendererToRootTransform,
            TransformToRootTransform,
            TransformToPoint,
            RendererToPoint
        }

        public static class Defaults
        {
            /// <summary>
            /// The default method is RendererToCenterOfModel, whose label reads Center to Center of
            /// Model.
            /// </summary>
            public static ExpansionMethods ExpansionMethod = ExpansionMethods.RendererToCenterOfModel;
            public static float ExpandPercent = 0;
            public static Vector3 ExpandPoint = Vector3.zero;
            public static Vector3 ExpandAxisCull = Vector3.one;
        }

        /// <summary>
        /// Only non-null fields of other overwrite. Calling Clear first and then Apply leaves
        /// exactly the fields that other sets.
        /// </summary>
        public void Apply(ExpandData other)
        {
            ExpansionMethod = other.ExpansionMethod ?? ExpansionMethod;
            ExpandPercent = other.ExpandPercent ?? ExpandPercent;
            ExpandPoint = other.ExpandPoint ?? ExpandPoint;
            ExpandAxisCull = other.ExpandAxisCull ?? ExpandAxisCull;
        }

        public void Clear()
        {
            ExpansionMethod = null;
            ExpandPercent = null;
            ExpandPoint = null;
            ExpandAxisCull = null;
        }

        public class Serializer : Serializer<ExpandData>
        {
            public override void SerializeConstructor(ExpandData value, ISerializationWriter writer)
            {
                writer.Write("ExpansionMethod", value.ExpansionMethod);
                writer.Write("ExpandPercent", value.ExpandPercent);
                writer.Write("ExpandPoint", value.ExpandPoint);
                writer.Write("ExpandAxisCull", value.ExpandAxisCull);
            }

            public override ExpandData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new ExpandData()
                {
                    ExpansionMethod = reader.Read<ExpansionMethods?>("ExpansionMethod"),
                    ExpandPercent = reader.Read<float?>("ExpandPercent"),
                    ExpandPoint = reader.Read<Vector3?>("ExpandPoint"),
                    ExpandAxisCull = reader.Read<Vector3?>("ExpandAxisCull")
                };
            }
        }
    }
}
