/*
 * Maps lower-cased string ids to UI objects and their layout info for one root, and converts
 * stored values to whatever type a caller asks for. Registries nest: a lookup searches this
 * registry's own objects and then descends into sub-registries, while a type conversion that fails
 * here is retried up the parent chain. Stored strings are parsed into the requested type, or, when
 * they start with "#", resolved as references to other ids. PopulateView uses the reflected tag
 * data from UiViewTypeAnalyzerCache to fill a view's tagged members through these lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiObjectRegistry : IUiRegistry
    {
        /// <summary>
        /// Id of the root object. Root, RootInfo and the GetRoot methods all find it through the
        /// normal id search, so it may also be found in a sub-registry.
        /// </summary>
        readonly string _rootId;
        /// <summary>
        /// Null for a top-level registry; it is consulted only when a value conversion fails
        /// locally.
        /// </summary>
        readonly UiObjectRegistry _parentRegistry;
        readonly UiKeyPair _rootPair;

        /// <summary>
        /// Child registries keyed by lower-cased id. They are searched after this registry's own
        /// objects, and they can be fetched directly by requesting their id as UiObjectRegistry.
        /// </summary>
        readonly Dictionary<string, UiObjectRegistry> _subMap = new Dictionary<string, UiObjectRegistry>();
        readonly Dictionary<string, object> _objMap = new Dictionary<string, object>();
        /// <summary>
        /// Filled together with _objMap by AddObject, but searched separately by TryGetInfo.
        /// </summary>
        readonly Dictionary<string, UiObjectInfo> _infoMap = new Dictionary<string, UiObjectInfo>();

        [Inject]
        public UiObjectRegistry(
            UiKeyPair rootPair, string rootId, UiObjectRegistry parentRegistry)
        {
            _rootPair = rootPair;
            _rootId = rootId;
            _parentRegistry = parentRegistry;
        }

        public UiKeyPair RootKeyPair
        {
            get
            {
                return _rootPair;
            }
        }

        public GameObject Root
        {
            get
            {
                return Get<GameObject>(_rootId);
            }
        }

        /// <summary>
        /// Null when no info for the root id exists here or in any sub-registry.
        /// </summary>
        public UiObjectInfo RootInfo
        {
            get
            {
                UiObjectInfo info;
                TryGetInfo(_rootId, out info);
                return info;
            }
        }

        IUiObjectInfo IUiRegistry.RootInfo => RootInfo;

        public IEnumerable<string> Ids
        {
            get
            {
                return _objMap.Keys;
            }
        }

        public T TryGetRoot<T>() where T : class
        {
            return TryGet<T>(_rootId);
        }

        public T GetRoot<T>()
        {
            return Get<T>(_rootId);
        }

        public object GetRoot(Type rootType)
        {
            return Get(rootType, _rootId);
        }

        /// <summary>
        /// Checks only this registry's own objects, not its sub-registries.
        /// </summary>
        public bool Contains(string id)
        {
            return _objMap.ContainsKey(id.ToLower());
        }

        /// <summary>
        /// Ids are lower-cased on entry, so "OkButton" and "okbutton" collide.
        /// </summary>
        public void AddObject(string id, object obj, UiObjectInfo info)
        {
            id = id.ToLower();
            Assert.That(!_objMap.ContainsKey(id),
                "Duplicate UI object key found with value '{0}' in registry created for '{1}'", id, _rootPair);
            _objMap.Add(id, obj);
            _infoMap.Add(id, info);
        }

        /// <summary>
        /// The assertion compares the id against object ids only; a repeated sub-registry id is
        /// rejected by Dictionary.Add, which throws an ArgumentException.
        /// </summary>
        public void AddSubRegistry(string id, UiObjectRegistry registry)
        {
            id = id.ToLower();
            Assert.That(!_objMap.ContainsKey(id),
                "Duplicate UI object key found with value '{0}' in registry created for '{1}'", id, _rootPair);
            _subMap.Add(id, registry);
        }

        /// <summary>
        /// On failure the cast turns the default out value into default(T).
        /// </summary>
        public bool TryGet<T>(string id, out T value)
        {
            object valObj;
            var result = TryGet(typeof(T), id, out valObj);
            value = (T)valObj;
            return result;
        }

        /// <summary>
        /// Search order: first a sub-registry with this id, when the requested type is
        /// UiObjectRegistry; then this registry's own objects; then each sub-registry recursively,
        /// and the first hit wins. An id found among this registry's own objects ends the search
        /// even if its conversion fails, so a same-named object in a sub-registry is not reached.
        /// </summary>
        public bool TryGet(Type valueType, string id, out object value)
        {
            id = id.ToLower();

            if (valueType == typeof(UiObjectRegistry))
            {
                value = _subMap.TryGetValue(id);

                if (value != null)
                {
                    return true;
                }
            }

            var sourceValue = _objMap.TryGetValue(id);

            if (sourceValue != null)
            {
                return TryProcessValue(valueType, sourceValue, out value);
            }

            foreach (var subPair in _subMap.Values)
            {
                if (subPair.TryGet(valueType, id, out value))
                {
                    return true;
                }
            }

            // Value types come back as their default value and reference types as null.
            value = valueType.GetDefaultValue();
            return false;
        }

        /// <summary>
        /// A null info entry counts as missing, so the search continues into the sub-registries.
        /// </summary>
        public bool TryGetInfo(string id, out UiObjectInfo info)
        {
            id = id.ToLower();

            if (_infoMap.TryGetValue(id, out info)
                && info != null)
            {
                return true;
            }

            foreach (var subPair in _subMap.Values)
            {
                if (subPair.TryGetInfo(id, out info))
                {
                    return true;
                }
            }

            info = null;
            return false;
        }

        public bool TryProcessValue<T>(object sourceValue, out T value)
        {
            object valObj;
            var result = TryProcessValue(typeof(T), sourceValue, out valObj);
            value = (T)valObj;
            return result;
        }

        /// <summary>
        /// Applies this registry's conversion rules first, then the parent's, and so on up to the
        /// top. A parent resolves "#id" strings against its own ids, so references can reach
        /// objects registered higher up.
        /// </summary>
        public bool TryProcessValue(Type valueType, object sourceValue, out object value)
        {
            if (TryProcessValueLocal(valueType, sourceValue, out value))
            {
                return true;
            }

            if (_parentRegistry != null
                && _parentRegistry.TryProcessValue(valueType, sourceValue, out value))
            {
                return true;
            }

            value = valueType.GetDefaultValue();
            return false;
        }

        #region UiView

        /// <summary>
        /// T needs a parameterless constructor; required tagged ids that are missing make
        /// PopulateView throw.
        /// </summary>
        public T CreateView<T>() where T : new()
        {
            var view = new T();
            PopulateView(view);
            return view;
        }

        /// <summary>
        /// Sets to null every member that PopulateView assigns, including the size and registry
        /// members.
        /// </summary>
        public void ClearView(object view)
        {
            var info = UiViewTypeAnalyzerCache.GetInfo(view.GetType());

            for (int i = 0; i < info.IdMembers.Count; i++)
            {
                info.IdMembers[i].Setter(view, null);
            }

            for (int i = 0; i < info.RootMembers.Count; i++)
            {
                info.RootMembers[i].Setter(view, null);
            }

            if (info.RegistryMember != null)
            {
                info.RegistryMember.Setter(view, null);
            }

            if (info.SizeMember != null)
            {
                info.SizeMember.Setter(view, null);
            }
        }

        /// <summary>
        /// Fills the view's tagged members from this registry. The tag layout comes from
        /// UiViewTypeAnalyzerCache, so each view type is reflected only once.
        /// </summary>
        public void PopulateView(object view)
        {
            var info = UiViewTypeAnalyzerCache.GetInfo(view.GetType());

            for (int i = 0; i < info.IdMembers.Count; i++)
            {
                var idInfo = info.IdMembers[i];
                var registry = this;

                // Each placeholder is looked up as a sub-registry, and the id search continues
                // inside it. A missing step throws even for an optional member.
                foreach (var key in idInfo.Placeholders)
                {
                    registry = registry.Get<UiObjectRegistry>(key);
                }

                // An optional member is left untouched when its id cannot be found or converted; a
                // required one throws with the diagnostic from Get.
                if (idInfo.IsOptional)
                {
                    object idObj;

                    if (registry.TryGet(idInfo.MemberType, idInfo.Id, out idObj))
                    {
                        idInfo.Setter(view, idObj);
                    }
                }
                else
                {
                    var idObj = registry.Get(idInfo.MemberType, idInfo.Id);
                    idInfo.Setter(view, idObj);
                }
            }

            for (int i = 0; i < info.RootMembers.Count; i++)
            {
                var rootInfo = info.RootMembers[i];
                // Each root member receives the root object converted to that member's type. For
                // example, when the root is stored as a GameObject, a Button member receives the
                // Button component on it.
                rootInfo.Setter(view, GetRoot(rootInfo.MemberType));
            }

            if (info.SizeMember != null)
            {
                // Receives the root item's layout size.
                info.SizeMember.Setter(view, RootInfo.Size);
            }

            if (info.RegistryMember != null)
            {
                info.RegistryMember.Setter(view, this);
            }
        }

        #endregion

        /// <summary>
        /// On failure, a second lookup as object tells a wrong-type match apart from a missing id,
        /// so the exception says which of the two happened. The listed existing ids cover only this
        /// registry's own objects.
        /// </summary>
        object Get(Type valueType, string id)
        {
            object value;
            if (!TryGet(valueType, id, out value))
            {
                if (TryGet(typeof(object), id, out value))
                {
                    throw Assert.CreateException(
                        "Could not find object with id '{0}' and type '{1}' in registry created for '{2}'.  Found object with type '{3}' however!",
                        id, valueType.PrettyName(), _rootPair, value.GetType().PrettyName());
                }

                throw Assert.CreateException(
                    "Could not find object with id '{0}' and type '{1}' in registry created for '{2}'.  Existing ids: {3}",
                    id, valueType.PrettyName(), _rootPair, string.Join(", ", _objMap.Keys.ToArray()));
            }

            return value;
        }

        public T Get<T>(string id)
        {
            return (T)Get(typeof(T), id);
        }

        public UiObjectInfo GetInfo(string id)
        {
            UiObjectInfo info;
            if (!TryGetInfo(id, out info))
            {
                throw Assert.CreateException(
                    "Could not find object with id '{0}' in registry created for '{1}'", id, _rootPair);
            }

            return info;
        }

        /// <summary>
        /// Returns null both when the id is missing and when its value cannot be converted.
        /// </summary>
        public T TryGet<T>(string id) where T : class
        {
            T value;
            if (TryGet(id, out value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// defaultValue is returned when the id is missing or its value cannot be converted to T.
        /// </summary>
        public T Get<T>(string id, T defaultValue)
        {
            T value;
            if (!TryGet(id, out value))
            {
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// A leading "#" turns the rest of the string into an id reference: "#Title" returns
        /// whatever "title" resolves to, converted to valueType. Any other string is parsed as a
        /// literal.
        /// </summary>
        public bool TryParseString(Type valueType, string valueStr, out object value)
        {
            if (valueStr.StartsWith("#"))
            {
                string id = valueStr.Substring(1);
                return TryGet(valueType, id, out value);
            }

            return TryParseValue(valueType, valueStr, out value);
        }

        /// <summary>
        /// String and Color targets are handled before the empty-string rule. An empty string
        /// therefore stays "" for strings, goes to HexToColor for Color, and gives the default
        /// value, with success, for every other type.
        /// </summary>
        bool TryParseValue(Type valueType, string valueStr, out object value)
        {
            if (valueType == typeof(string))
            {
                value = valueStr;
                return true;
            }

            // A string that makes HexToColor throw yields white and false.
            if (valueType == typeof(Color))
            {
                try
                {
                    value = UnityHelper.HexToColor(valueStr);
                }
                catch (Exception)
                {
                    value = Color.white;
                    return false;
                }

                return true;
            }

            if (valueStr == "" && valueType != typeof(string))
            {
                value = valueType.GetDefaultValue();
                return true;
            }

            if (valueType.IsEnum())
            {
                return EnumHelper.TryParse(valueType, valueStr, out value);
            }

            // Vectors are written as comma-separated floats in invariant culture: "1.5,2" gives
            // (1.5, 2). "1,2,3" has the wrong count for a Vector2, so it falls through to the
            // default value and false.
            if (valueType == typeof(Vector2))
            {
                var vectorSplit = valueStr.Split(',');
                var asVector = Vector2.zero;

                if (vectorSplit.Length == 2
                    && float.TryParse(
                        vectorSplit[0], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.x)
                    && float.TryParse(
                        vectorSplit[1], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.y))
                {
                    value = asVector;
                    return true;
                }
            }
            else if (valueType == typeof(Vector3))
            {
                var vectorSplit = valueStr.Split(',');
                var asVector = Vector3.zero;

                if (vectorSplit.Length == 3
                    && float.TryParse(
                        vectorSplit[0], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.x)
                    && float.TryParse(
                        vectorSplit[1], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.y)
                    && float.TryParse(
                        vectorSplit[2], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.z))
                {
                    value = asVector;
                    return true;
                }
            }
            else if (valueType == typeof(Vector4))
            {
                var vectorSplit = valueStr.Split(',');
                var asVector = Vector4.zero;

                if (vectorSplit.Length == 4
                    && float.TryParse(
                        vectorSplit[0], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.x)
                    && float.TryParse(
                        vectorSplit[1], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.y)
                    && float.TryParse(
                        vectorSplit[2], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.z)
                    && float.TryParse(
                        vectorSplit[3], NumberStyles.Float, CultureInfo.InvariantCulture, out asVector.w))
                {
                    value = asVector;
                    return true;
                }
            }
            else
            {
                // All other types go through Convert.ChangeType with invariant culture, so "42"
                // gives 42 for int and "3.5" gives 3.5 for float. Conversion errors leave the
                // default value and return false.
                try
                {
                    value = Convert.ChangeType(valueStr, valueType, CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception)
                {
                    // Ignore
                }
            }

            value = valueType.GetDefaultValue();
            return false;
        }

        /// <summary>
        /// Rules, in order: null fails; strings are parsed; a value that already has the requested
        /// type, or a subtype of it, is returned as it is; a Component requested as a GameObject
        /// yields its GameObject; a Component or interface type is fetched with GetComponent from
        /// the source's GameObject; and finally an implicit conversion operator is tried.
        /// </summary>
        bool TryProcessValueLocal(Type valueType, object sourceValue, out object value)
        {
            if (sourceValue == null)
            {
                value = valueType.GetDefaultValue();
                return false;
            }

            // A string source always returns here, so strings never reach the later rules.
            if (sourceValue is string)
            {
                return TryParseString(valueType, (string)sourceValue, out value);
            }

            if (sourceValue.GetType().DerivesFromOrEqual(valueType))
            {
                value = sourceValue;
                return true;
            }

            if (valueType == typeof(GameObject)
                && sourceValue is Component)
            {
                value = ((Component)sourceValue).gameObject;
                return true;
            }

            // Interfaces are included so that a view member can be typed as an interface that a
            // component implements.
            if (valueType.DerivesFromOrEqual<Component>() || valueType.IsInterface)
            {
                Component comp = null;

                if (sourceValue is Component)
                {
                    comp = ((Component)sourceValue).gameObject.GetComponent(valueType);
                }
                else if (sourceValue is GameObject)
                {
                    comp = ((GameObject)sourceValue).GetComponent(valueType);
                }

                if (comp == null)
                {
                    value = valueType.GetDefaultValue();
                    return false;
                }

                value = comp;
                return true;
            }

            // A value whose type converts to the requested one (MgColorBlock to the engine's ColorBlock)
            // is converted.
            var convert = sourceValue.GetType().GetMethod("op_Implicit", new[] { sourceValue.GetType() });
            // The operator is used only if it is a public op_Implicit found on the source type,
            // takes exactly the source type, and returns exactly valueType.
            if (convert != null && convert.ReturnType == valueType)
            {
                value = convert.Invoke(null, new[] { sourceValue });
                return true;
            }

            value = valueType.GetDefaultValue();
            return false;
        }
    }
}
