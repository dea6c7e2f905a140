// Stand-in of the game engine's Object: names, instance ids, the engine's null rule (a destroyed object
// compares equal to null), Instantiate (clones a GameObject with its components and children), Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        static int _nextInstanceId;
        static readonly HashSet<Object> _live = new HashSet<Object>();

        readonly int _instanceId;
        string _name;
        internal bool IsDestroyed;

        public Object()
        {
            _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
            lock (_live) _live.Add(this);
        }

        public string name
        {
            get => this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : _name ?? "";
            set
            {
                if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value;
                else _name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        public override int GetHashCode() => _instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDestroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.IsDestroyed;

        public static bool operator ==(Object x, Object y)
        {
            var xNull = IsNull(x);
            var yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        // ---- creation ----

        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneObject(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go)
                return CloneGameObject(go, parent, worldPositionStays, position, rotation);
            if (original is Component component)
            {
                var clone = CloneGameObject(component.gameObject, parent, worldPositionStays, position, rotation);
                var index = component.gameObject.ComponentList.IndexOf(component);
                return clone.ComponentList[index];
            }
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopySerializedFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var holder = new GameObject("(cloning)");
            holder.SetActive(false);
            var clone = CloneHierarchy(original, holder.transform, map);
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform))
                    CopySerializedFields(source, pair.Value, map);
            clone.name = original.name + "(Clone)";
            clone.IsPlaceholderPrefab = original.IsPlaceholderPrefab;
            var t = clone.transform;
            var o = original.transform;
            // With no parent and no position given, the clone takes the original's local position
            // and rotation as its world ones, while Unity places the clone at the original's world
            // position and rotation, so a child original lands elsewhere here.
            t.SetParent(parent, false);
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent != null && worldPositionStays)
            {
                t.position = o.position;
                t.rotation = o.rotation;
            }
            if (parent == null) clone.SceneRef = SceneManagement.SceneManager.ActiveSceneData;
            DestroyImmediate(holder);
            return clone;
        }

        static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            map[source] = copy;
            copy.SetActive(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.transform.SetParent(parent, false);
            CopyTransform(source.transform, copy.transform);
            map[source.transform] = copy.transform;
            foreach (var component in source.ComponentList.ToList())
            {
                if (component is Transform) continue;
                var c = copy.AddComponentWithoutMessages(component.GetType());
                map[component] = c;
            }
            copy.IsPlaceholderPrefab = source.IsPlaceholderPrefab;
            foreach (Transform child in source.transform)
                CloneHierarchy(child.gameObject, copy.transform, map);
            return copy;
        }

        static void CopyTransform(Transform source, Transform target)
        {
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
            if (source is RectTransform s && target is RectTransform r)
            {
                r.anchorMin = s.anchorMin;
                r.anchorMax = s.anchorMax;
                r.pivot = s.pivot;
                r.sizeDelta = s.sizeDelta;
                r.localPosition = s.localPosition;
            }
        }

        internal static bool IsSerializedField(FieldInfo f)
            => !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
               && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerializedField(f))
                        yield return f;
        }

        static void CopySerializedFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(source.GetType()))
            {
                var value = f.GetValue(source);
                var existing = f.GetValue(target);
                // A serializable class the copy's constructor already made is filled in, not replaced.
                if (existing != null && value != null && existing.GetType() == value.GetType() && !(value is Object) && !(value is IList)
                    && !(value is string) && value.GetType().IsClass && value.GetType().IsDefined(typeof(SerializableAttribute), false))
                    CopySerializedFields(value, existing, map);
                else
                    f.SetValue(target, CopyValue(value, map));
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                    {
                        var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (var i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                        return copy;
                    }
                case IList list when value.GetType().IsGenericType:
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) copy.Add(CopyValue(item, map));
                        return copy;
                    }
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || !type.IsDefined(typeof(SerializableAttribute), false) || type.IsGenericType || typeof(Delegate).IsAssignableFrom(type))
                return value;
            var clone = Activator.CreateInstance(type, true);
            CopySerializedFields(value, clone, map);
            return clone;
        }

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            PlayerLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, while Unity refuses to destroy an asset
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            IsDestroyed = true;
            lock (_live) _live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child object moves its whole root hierarchy here, while Unity only applies
            // DontDestroyOnLoad to root GameObjects and warns otherwise.
            go.transform.root.gameObject.SceneRef = SceneManagement.SceneManager.DontDestroyOnLoadScene;
        }

        // ---- search ----

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        // Every object not destroyed, oldest first.
        internal static List<Object> Live()
        {
            lock (_live) return _live.OrderBy(o => o._instanceId).ToList();
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
            => Live()
                .Where(o => type.IsInstanceOfType(o) && !o.IsDestroyed)
                .Where(o => includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy)
                .Where(o => includeInactive || !(o is GameObject g) || g.activeInHierarchy)
                .ToArray();
    }
}
