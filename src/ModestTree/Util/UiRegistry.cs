/*
 * Wraps one instantiated UI root and resolves ids against its hierarchy. Find first walks the tree
 * depth-first for UiPrefabRegistry values of a compatible type. Only if that fails does it walk
 * the tree again for a component on an object whose name matches the id. PopulateView uses the
 * cached analysis of a view type to set its id members (optionally inside nested objects named by
 * placeholders), components on the root itself, the root size and the registry. The root's
 * position, size and rect locals are taken once in the constructor and are not refreshed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ModestTree.Util
{
    public class UiRegistry : IUiRegistry
    {
        static readonly List<Component> _findComponentBuffer = new List<Component>();

        readonly GameObject _root;
        readonly UiObjectInfo_v2 _rootInfo;

        public GameObject Root => _root;
        public IUiObjectInfo RootInfo => _rootInfo;

        public UiRegistry(GameObject root)
        {
            _root = root;
            // The root must have a RectTransform, or the casts throw InvalidCastException. The
            // values are a snapshot taken at construction.
            _rootInfo = new UiObjectInfo_v2();
            _rootInfo.Position = _root.transform.position.ToVector2();
            _rootInfo.Size = ((RectTransform)_root.transform).sizeDelta;
            _rootInfo.Locals = ((RectTransform)_root.transform).GetLocals();
        }

        public T CreateView<T>()
            where T : new()
        {
            // Populating may throw on a missing required member, in which case no view is
            // returned.
            var view = new T();
            PopulateView(view);
            return view;
        }

        public T Get<T>(string id)
        {
            if (TryGet(id, out T value)) {
                return value;
            }
            // Unlike TryGet, a miss here throws with the requested type and id in the message.
            throw Assert.CreateException($"Missing {typeof(T)} '{id}'");
        }

        public T GetRoot<T>()
        {
            // A null id accepts any object name, so this returns the first component of T in
            // depth-first order, beginning with the root itself. Types that are neither components
            // nor interfaces always end in the throw.
            var view = FindComponentRecursive(Root, null, typeof(T));
            if (view == null) {
                throw Assert.CreateException($"Missing root {typeof(T)}");
            }
            return (T)view;
        }

        public T TryGet<T>(string id)
            where T : class
        {
            // Returns null on a miss, since T is a reference type.
            TryGet<T>(id, out var value);
            return value;
        }

        public bool TryGet<T>(string id, out T value)
        {
            var view = Find(Root, id, typeof(T));
            if (view != null) {
                value = (T)view;
                return true;
            }
            // For value types a miss yields default(T), for example a Color of all zeros, which is
            // why the bool overload exists.
            value = default(T);
            return false;
        }

        public void ClearView(object view)
        {
            UiRegistryUtil.ClearView(view);
        }

        public void PopulateView(object view)
        {
            PopulateView(Root, view);
        }

        static object Find(GameObject root, string id, Type memberType)
        {
            // Stored values win over components: if any UiPrefabRegistry in the tree holds "Title"
            // as a matching type, a child named "Title" is never checked.
            var d = FindObjectRecursive(root, id, memberType);
            if (d != null) {
                return d;
            }
            d = FindComponentRecursive(root, id, memberType);
            if (d != null) {
                return d;
            }
            return null;
        }

        /// <summary>
        /// Each placeholder names the object that is searched for inside the previous one. For
        /// example, ["Header", "Close"] narrows root to Header, then to a Close inside it. An empty
        /// list returns the root, and a missing step throws.
        /// </summary>
        GameObject FindSearchRoot(GameObject root, IReadOnlyList<string> nestedPrefabs)
        {
            var searchRoot = root;
            foreach (var prefabName in nestedPrefabs) {
                var nextSearchRoot = FindComponentRecursive(searchRoot, prefabName, typeof(Transform));
                if (nextSearchRoot == null) {
                    throw Assert.CreateException($"Prefab '{prefabName}' not found in '{root}'");
                }
                searchRoot = ((Transform)nextSearchRoot).gameObject;
            }
            return searchRoot;
        }

        void PopulateView(GameObject gameObject, object view)
        {
            var info = UiViewTypeAnalyzerCache.GetInfo(view.GetType());

            // Populate the view with the selected ids
            for (int i = 0; i < info.IdMembers.Count; i++) {
                var member = info.IdMembers[i];

                // A missing placeholder object throws even for optional members, because
                // FindSearchRoot runs before the optional check.
                object foundObject = Find(FindSearchRoot(gameObject, member.Placeholders), member.Id, member.MemberType);
                if (foundObject == null) {
                    if (!member.IsOptional) {
                        throw Assert.CreateException($"Missing {member.MemberType} '{member.Id}' in '{gameObject.name}'");
                    }
                    continue;
                }

                member.Setter(view, foundObject);
            }

            // Populate the view with the root object types
            for (int i = 0; i < info.RootMembers.Count; i++) {
                var member = info.RootMembers[i];

                // Root members are looked up on the given object only, not on its children.
                object rootObject = FindRootComponent(gameObject, member.MemberType);
                if (rootObject == null) {
                    throw Assert.CreateException($"Missing Root '{member.MemberType}' in '{gameObject.name}'");
                }

                member.Setter(view, rootObject);
            }

            // Populate the view with the size
            if (info.SizeMember != null) {
                // The size comes from the constructor's snapshot, not from the current
                // RectTransform.
                info.SizeMember.Setter(view, RootInfo.Size);
            }

            // Populate the view with the registry itself
            if (info.RegistryMember != null) {
                info.RegistryMember.Setter(view, this);
            }
        }

        static object FindObjectRecursive(GameObject gameObject, string reqId, Type reqType)
        {
            return FindObjectInternal(gameObject, reqId, reqType, recursive: true);
        }

        static object FindObjectInternal(GameObject gameObject, string reqId, Type reqType, bool recursive)
        {
            if (string.IsNullOrEmpty(reqId)) {
                return null;
            }

            // The object's own registry is checked before its children, which gives a pre-order
            // search where the nearest match to the root wins.
            var prefabRegistry = gameObject.TryGetComp<UiPrefabRegistry>();
            if (prefabRegistry != null) {
                var value = prefabRegistry.Find(reqId, reqType);
                // Needed because a registry returns any component stored under the id for every
                // Component type. Assignability also rejects null results.
                if (DoesTypeMatch(value, reqType)) {
                    return value;
                }
            }

            if (recursive) {
                for (int i = 0; i < gameObject.transform.childCount; i++) {
                    var value = FindObjectInternal(gameObject.transform.GetChild(i).gameObject, reqId, reqType, true);
                    if (value != null) {
                        return value;
                    }
                }
            }
            return null;
        }

        static object FindComponentRecursive(GameObject gameObject, string reqId, Type reqType)
        {
            return FindComponentInternal(gameObject, reqId, reqType, recursive: true);
        }

        static object FindRootComponent(GameObject gameObject, Type reqType)
        {
            return FindComponentInternal(gameObject, null, reqType, recursive: false);
        }

        static object FindComponentInternal(GameObject gameObject, string reqId, Type reqType, bool recursive)
        {
            if (gameObject == null) {
                return null;
            }

            // Only component or interface types can be found as components. Any other type returns
            // null without walking the tree.
            var testForComponent = reqType.DerivesFromOrEqual<Component>();
            var testForInterface = reqType.IsInterface;
            if (!testForComponent && !testForInterface) {
                return null;
            }

            // A null id matches every name, as used by root lookups. An empty id never matches,
            // because DoesNameMatch rejects it.
            if (reqId == null || DoesNameMatch(gameObject.name, reqId)) {
                var component = gameObject.TryGetFirstComp(reqType);
                if (component != null) {
                    return component;
                }
            }

            if (recursive) {
                for (int i = 0; i < gameObject.transform.childCount; i++) {
                    var foundObject = FindComponentRecursive(gameObject.transform.GetChild(i).gameObject, reqId, reqType);
                    if (foundObject != null) {
                        return foundObject;
                    }
                }
            }
            return null;
        }

        static bool DoesTypeMatch(object target, Type reqType)
        {
            if (target == null || reqType == null) {
                return false;
            }

            // IsAssignableFrom lets subclasses and interface implementations match, so asking for
            // Graphic accepts an Image.
            if (!reqType.IsAssignableFrom(target.GetType())) {
                return false;
            }

            return true;
        }

        static bool DoesNameMatch(string targetId, string reqId)
        {
            if (string.IsNullOrEmpty(targetId) || string.IsNullOrEmpty(reqId)) {
                return false;
            }

            var comparison = StringComparison.OrdinalIgnoreCase;

            if (targetId.Equals(reqId, comparison)
             || targetId.Equals($"{reqId}(Clone)", comparison)
             ) {
                return true;
            }

            // Only the first '@' splits the name, so in "a@b@c" the part after it is "b@c".
            var index = targetId.IndexOf('@');
            if (index >= 0) {
                if (targetId.AsSpan(0, index).Equals(reqId, comparison)) {
                    return true;
                }

                var postIdSpan = targetId.AsSpan(index + 1);
                if (postIdSpan.Equals(reqId, comparison)
                 || postIdSpan.Equals($"{reqId}(Clone)", comparison)
                 ) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A mutable holder for the constructor's snapshot. Callers see it read-only through
        /// IUiObjectInfo.
        /// </summary>
        class UiObjectInfo_v2 : IUiObjectInfo
        {
            public Vector2 Position { get; set; }
            public Vector2 Size { get; set; }
            public RectLocals Locals { get; set; }
        }
    }
}
