// Stand-in of the game engine's GameObject: a named, layered, tagged holder of components with a
// transform; activation runs the behaviours' Awake/OnEnable/OnDisable like the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        internal SceneData SceneData;
        bool _activeSelf = true;
        string _tag = "Untagged";

        [ThreadStatic] internal static GameObject Constructing;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            base.name = name;
            SceneData = SceneManager.ActiveSceneData;
            AddComponentWithoutMessages(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform))
                    AddComponent(type);
        }

        internal SceneData SceneRef
        {
            get => transform.parent == null ? SceneData : transform.root.gameObject.SceneData;
            set => SceneData = value;
        }

        // A prefab that stands in for a missing asset: not in any scene, and its GetComponent (and
        // GetComponentInChildren) adds the component asked for; its clones do the same.
        internal bool IsPlaceholderPrefab;
        // A placeholder copied by the DI container: a component it carries on first ask is injected
        // by that container before it wakes, as the container injects a prefab's components.
        internal Action<Component> InjectCarried;
        internal bool Destroying;

        public Transform transform => (Transform)ComponentList[0];
        public GameObject gameObject => this;
        public Scene scene => new Scene(SceneRef);
        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31 and logs an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }

        /// <summary>
        /// Any string is accepted here, with null or empty stored as Untagged, whereas Unity throws
        /// for a tag that is not defined in the project.
        /// </summary>
        public string tag
        {
            get => _tag;
            set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }
        public bool CompareTag(string tag) => _tag == tag;

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !IsDestroyed && _activeSelf && (transform.parent == null ? SceneData != null : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var wasActive = activeInHierarchy;
            _activeSelf = value;
            ActivationChanged(wasActive);
        }

        // Runs the messages due after activeInHierarchy may have changed from wasActive.
        internal void ActivationChanged(bool wasActive)
        {
            var isActive = activeInHierarchy;
            if (wasActive == isActive) return;
            foreach (var go in SelfAndDescendants(isActive).ToList())
            {
                if (go.IsDestroyed) continue;
                foreach (var c in go.ComponentList.ToList())
                    if (c is Behaviour b && !b.IsDestroyed)
                    {
                        if (isActive) PlayerLoop.Activate(b);
                        else b.Deactivated();
                    }
            }
        }

        // This object and every descendant that follows it in the hierarchy's activation (active self).
        IEnumerable<GameObject> SelfAndDescendants(bool onlyActiveChildren)
        {
            yield return this;
            foreach (var child in transform.Children.ToList())
                if (!onlyActiveChildren || child.gameObject._activeSelf)
                    foreach (var go in child.gameObject.SelfAndDescendants(onlyActiveChildren))
                        yield return go;
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType) => AddComponent(componentType, null, false);

        /// <summary>
        /// DisallowMultipleComponent is not checked here, so a second such component is added,
        /// whereas Unity refuses it.
        /// </summary>
        Component AddComponent(Type componentType, Action<Component> inject, bool carried = true)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (t != null && GetComponent(t) == null)
                        AddComponent(t);
            var component = AddComponentWithoutMessages(componentType, carried);
            if (component is MonoBehaviour) inject?.Invoke(component);
            if (component is Behaviour b && activeInHierarchy)
                PlayerLoop.Activate(b);
            return component;
        }

        internal Component AddComponentWithoutMessages(Type componentType, bool carried = true)
        {
            if (componentType == typeof(RectTransform) && ComponentList.Count > 0 && !(ComponentList[0] is RectTransform))
                return ReplaceTransform();
            var previous = Constructing;
            Constructing = this;
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally
            {
                Constructing = previous;
            }
            if (!ComponentList.Contains(component)) ComponentList.Add(component);
            // A component carried by a placeholder comes as from an asset: its serialized fields made, its
            // prefab fields given placeholder children; one added at run time has no made-up references.
            if (IsPlaceholderPrefab)
            {
                ScriptableObject.FillDefaults(component);
                if (carried) Resources.PlaceholderChildren(this, component);
            }
            return component;
        }

        RectTransform ReplaceTransform()
        {
            var old = transform;
            Constructing = this;
            var rect = new RectTransform();
            Constructing = null;
            ComponentList[0] = rect;
            rect.TakeOver(old);
            old.MarkDestroyed();
            return rect;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            var found = Existing(type);
            // An abstract or interface type asked of a placeholder: its plainest concrete component.
            var carried = type.IsAbstract || type.IsInterface ? Resources.Plainest(type) : type;
            // Unity's GetComponent only looks a component up. On a placeholder prefab this one
            // adds the missing component, first adding any types its RequireComponent names, and
            // returns it.
            if (found == null && IsPlaceholderPrefab && carried != null && typeof(Component).IsAssignableFrom(carried))
                found = AddComponent(carried, InjectCarried);
            return found;
        }
        Component Existing(Type type) => ComponentList.FirstOrDefault(c => !c.IsDestroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => ComponentList.FirstOrDefault(c => !c.IsDestroyed && c.GetType().Name == type);
        // A check whether a component is there: a placeholder adds nothing for it.
        public bool TryGetComponent<T>(out T component)
        {
            component = (T)(object)Existing(typeof(T));
            return component != null && !(component is Object o && o == null);
        }
        public bool TryGetComponent(Type type, out Component component)
        {
            component = Existing(type);
            return component != null;
        }

        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }
        public Component[] GetComponents(Type type) => ComponentList.Where(c => !c.IsDestroyed && type.IsInstanceOfType(c)).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var found = ComponentsInChildren(type, includeInactive).FirstOrDefault();
            if (found == null && IsPlaceholderPrefab) found = GetComponent(type);
            return found;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => ComponentsInChildren(type, includeInactive).ToArray();

        IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in GetComponents(type)) yield return c;
            foreach (var child in transform.Children.ToList())
                foreach (var c in child.gameObject.ComponentsInChildren(type, includeInactive))
                    yield return c;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => ComponentsInParent(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => ComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

        IEnumerable<Component> ComponentsInParent(Type type, bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.GetComponents(type))
                        yield return c;
        }

        // ---- search ----

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/');
                var first = parts.Split('/')[0];
                foreach (var root in AllGameObjects().Where(g => g.transform.parent == null && g.name == first && g.activeInHierarchy))
                {
                    var found = parts.Length == first.Length ? root.transform : root.transform.Find(parts.Substring(first.Length + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            return AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }


        internal static IEnumerable<GameObject> AllGameObjects()
            => Live().OfType<GameObject>().Where(g => !g.IsDestroyed).ToList();

        /// <summary>
        /// Only an empty object named after the shape is made here, whereas Unity also adds a mesh
        /// filter, a mesh renderer and a matching collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            var received = false;
            foreach (var c in ComponentList.OfType<MonoBehaviour>().ToList())
                received |= c.InvokeMessage(methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        /// <summary>
        /// Options is ignored here, so no error is logged when nothing receives the message,
        /// whereas Unity logs one under RequireReceiver.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in GetComponentsInChildren<MonoBehaviour>(true))
                c.InvokeMessage(methodName, parameter);
        }

        // Sends a message the engine raises on hierarchy and layout changes to this object's woken behaviours.
        internal void SendEngineMessage(string message)
        {
            if (!activeInHierarchy) return;
            foreach (var c in ComponentList.ToList())
                if (c is MonoBehaviour m && m.Awoken && !m.IsDestroyed)
                    m.InvokeMessage(message, null);
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed || Destroying) return;
            Destroying = true;
            foreach (var child in transform.Children.ToList())
                child.gameObject.DestroyNow();
            var t = transform;
            foreach (var c in ComponentList.ToList())
                if (c != t) c.DestroyNow();
            t.DetachFromParent();
            t.MarkDestroyed();
            base.DestroyNow();
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver
    }
}
