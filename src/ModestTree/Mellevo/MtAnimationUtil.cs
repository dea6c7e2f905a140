/*
 * Maps between the CurveProperty enum and the serialized Transform property names, such as
 * "m_LocalPosition.x", paired with the component type that owns them. The static constructor fills
 * two tables once. The first maps each enum value to its name and type. The second maps alias
 * names without the m_ prefix, such as "localPosition.x", to those internal names. GetPropertyEnum
 * uses the alias table to normalise its input, then finds the enum value whose internal name
 * matches.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ModestTree;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class MtAnimationUtil
    {
        /// <summary>
        /// Rotation_* members map to the Euler-angle names, and Quaternion_* members map to the raw
        /// quaternion components. All 13 members appear in the table.
        /// </summary>
        public enum CurveProperty
        {
            Position_X,
            Position_Y,
            Position_Z,
            Rotation_X,
            Rotation_Y,
            Rotation_Z,
            Scale_X,
            Scale_Y,
            Scale_Z,
            Quaternion_X,
            Quaternion_Y,
            Quaternion_Z,
            Quaternion_W,
        }

        /// <summary>
        /// Pairs a property name with the component type that owns it; every entry here uses
        /// Transform.
        /// </summary>
        class PropertyInfo
        {
            public string PropertyName;
            public Type PropertyType;
        }

        /// <summary>
        /// Filled only in the static constructor and only read afterwards. Dictionary.Add throws on
        /// a duplicate key, so adding the same CurveProperty twice would make type initialization
        /// fail.
        /// </summary>
        static Dictionary<CurveProperty, PropertyInfo> _curvePropertyInfoes;
        /// <summary>
        /// Keys match case-sensitively, so an input such as "LocalPosition.x" is not found here and
        /// passes through unchanged.
        /// </summary>
        static Dictionary<string, string> _propertyNameLookUp;

        static MtAnimationUtil()
        {
            _curvePropertyInfoes = new Dictionary<CurveProperty, PropertyInfo>();
            _curvePropertyInfoes.Add(CurveProperty.Position_X, new PropertyInfo()
            {
                PropertyName = "m_LocalPosition.x",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Position_Y, new PropertyInfo()
            {
                PropertyName = "m_LocalPosition.y",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Position_Z, new PropertyInfo()
            {
                PropertyName = "m_LocalPosition.z",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Rotation_X, new PropertyInfo()
            {
                PropertyName = "m_LocalEuler.x",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Rotation_Y, new PropertyInfo()
            {
                PropertyName = "m_LocalEuler.y",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Rotation_Z, new PropertyInfo()
            {
                PropertyName = "m_LocalEuler.z",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Scale_X, new PropertyInfo()
            {
                PropertyName = "m_LocalScale.x",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Scale_Y, new PropertyInfo()
            {
                PropertyName = "m_LocalScale.y",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Scale_Z, new PropertyInfo()
            {
                PropertyName = "m_LocalScale.z",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Quaternion_X, new PropertyInfo()
            {
                PropertyName = "m_LocalRotation.x",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Quaternion_Y, new PropertyInfo()
            {
                PropertyName = "m_LocalRotation.y",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Quaternion_Z, new PropertyInfo()
            {
                PropertyName = "m_LocalRotation.z",
                PropertyType = typeof(Transform),
            });
            _curvePropertyInfoes.Add(CurveProperty.Quaternion_W, new PropertyInfo()
            {
                PropertyName = "m_LocalRotation.w",
                PropertyType = typeof(Transform),
            });

            _propertyNameLookUp = new Dictionary<string, string>()
            {
                { "localPosition.x", "m_LocalPosition.x" },
                { "localPosition.y", "m_LocalPosition.y" },
                { "localPosition.z", "m_LocalPosition.z" },
                { "localRotation.x", "m_LocalRotation.x" },
                { "localRotation.y", "m_LocalRotation.y" },
                { "localRotation.z", "m_LocalRotation.z" },
                { "localRotation.w", "m_LocalRotation.w" },
                { "localScale.x", "m_LocalScale.x" },
                { "localScale.y", "m_LocalScale.y" },
                { "localScale.z", "m_LocalScale.z" },
                { "localEuler.x", "m_LocalEuler.x" },
                { "localEuler.y", "m_LocalEuler.y" },
                { "localEuler.z", "m_LocalEuler.z" },
            };
        }

        /// <summary>
        /// Exposes the dictionary's live key collection. Dictionary does not guarantee enumeration
        /// order, so callers should not rely on the enum declaration order.
        /// </summary>
        public static IEnumerable<CurveProperty> PossibleProperties
        {
            get
            {
                return _curvePropertyInfoes.Keys;
            }
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException for any value not in the table, such as an
        /// integer cast to CurveProperty that is outside the 13 members.
        /// </summary>
        public static string GetPropertyName(CurveProperty curveProperty)
        {
            return _curvePropertyInfoes[curveProperty].PropertyName;
        }

        public static Type GetPropertyType(CurveProperty curveProperty)
        {
            return _curvePropertyInfoes[curveProperty].PropertyType;
        }

        /// <summary>
        /// "localRotation.w" is first rewritten to "m_LocalRotation.w" and resolves to
        /// Quaternion_W. "m_LocalEuler.y" skips the rewrite and resolves to Rotation_Y. A null
        /// argument makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public static CurveProperty GetPropertyEnum(string property)
        {
            if (_propertyNameLookUp.ContainsKey(property))
            {
                property = _propertyNameLookUp[property];
            }

            // Single throws InvalidOperationException if no entry has this name, or if more than
            // one does. The 13 names are currently distinct, so only unknown input reaches that
            // case.
            return _curvePropertyInfoes.Where(cur => cur.Value.PropertyName == property).Single().Key;
        }
    }
}
