// Replacement of the DI container the program was written for: the part of the container that
// makes game objects and components (prefab copies, new components) and injects them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenject
{
    public partial class DiContainer
    {
        Transform _defaultParent;

        /// <summary>
        /// The parent of the game objects that this container makes when none is given; a
        /// sub-container uses its parent's.
        /// </summary>
        internal Transform DefaultParent
        {
            get { return _defaultParent != null ? _defaultParent : ParentContainer?.DefaultParent; }
            set { _defaultParent = value; }
        }

        public GameObject CreateEmptyGameObject(string name)
        {
            var gameObject = new GameObject(name);
            if (DefaultParent != null)
            {
                gameObject.transform.SetParent(DefaultParent, false);
            }
            return gameObject;
        }

        /// <summary>
        /// Injects every MonoBehaviour on the game object and its children.
        /// </summary>
        void InjectGameObject(GameObject gameObject)
        {
            foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                {
                    Inject(behaviour);
                }
            }
        }

        public GameObject InstantiatePrefab(UnityEngine.Object prefab)
        {
            return InstantiatePrefab(prefab, null);
        }

        public GameObject InstantiatePrefab(UnityEngine.Object prefab, Transform parentTransform)
        {
            var gameObject = CopyPrefab(prefab, parentTransform ?? DefaultParent, null, out var wasActive);
            InjectGameObject(gameObject);
            InjectCarriedLater(gameObject);
            gameObject.SetActive(wasActive);
            return gameObject;
        }

        public T InstantiatePrefabForComponent<T>(UnityEngine.Object prefab)
        {
            return (T)InstantiatePrefabForComponentInternal(typeof(T), prefab, DefaultParent, null, new List<TypeValuePair>(), null);
        }

        public T InstantiatePrefabForComponent<T>(UnityEngine.Object prefab, IEnumerable<object> extraArgs)
        {
            return (T)InstantiatePrefabForComponentInternal(typeof(T), prefab, DefaultParent, null,
                InjectUtil.CreateArgList(extraArgs), null);
        }

        public T InstantiatePrefabForComponent<T>(UnityEngine.Object prefab, Transform parentTransform)
        {
            return (T)InstantiatePrefabForComponentInternal(typeof(T), prefab, parentTransform, null,
                new List<TypeValuePair>(), null);
        }

        public object InstantiatePrefabForComponentExplicit(Type componentType, UnityEngine.Object prefab,
            List<TypeValuePair> extraArgs)
        {
            return InstantiatePrefabForComponentInternal(componentType, prefab, DefaultParent, null,
                new List<TypeValuePair>(extraArgs), null);
        }

        public T InstantiateComponent<T>(GameObject gameObject)
            where T : Component
        {
            return InstantiateComponent<T>(gameObject, null);
        }

        public T InstantiateComponent<T>(GameObject gameObject, IEnumerable<object> extraArgs)
            where T : Component
        {
            return (T)InstantiateComponentInternal(typeof(T), gameObject, InjectUtil.CreateArgList(extraArgs), null, null);
        }

        public T InstantiateComponentOnNewGameObject<T>()
            where T : Component
        {
            return InstantiateComponentOnNewGameObject<T>(typeof(T).Name);
        }

        public T InstantiateComponentOnNewGameObject<T>(string gameObjectName)
            where T : Component
        {
            return (T)InstantiateComponentOnNewGameObjectInternal(typeof(T), new GameObjectOptions { Name = gameObjectName },
                new List<TypeValuePair>(), null, null);
        }

        // The copy is made inactive, so its components are injected before they wake; the caller
        // switches it on after injecting.
        GameObject CopyPrefab(UnityEngine.Object prefab, Transform parent, string name, out bool wasActive)
        {
            if (prefab == null)
            {
                throw new ZenjectException("Null prefab given to the container");
            }
            var source = prefab as GameObject ?? (prefab as Component)?.gameObject;
            if (source == null)
            {
                throw new ZenjectException("Expected a game object prefab, got '" + prefab.GetType() + "'");
            }
            wasActive = source.activeSelf;
            source.SetActive(false);
            GameObject gameObject;
            try
            {
                gameObject = parent != null
                    ? UnityEngine.Object.Instantiate(source, parent, false)
                    : UnityEngine.Object.Instantiate(source);
            }
            finally
            {
                source.SetActive(wasActive);
            }
            if (name != null)
            {
                gameObject.name = name;
            }
            return gameObject;
        }

        // Once the copy's components are injected: a component that a placeholder in it carries
        // on a later first ask is injected by this container too.
        void InjectCarriedLater(GameObject gameObject)
        {
            foreach (var copy in gameObject.GetComponentsInChildren<Transform>(true))
            {
                if (copy.gameObject.IsPlaceholderPrefab)
                {
                    copy.gameObject.InjectCarried = component => Inject(component);
                }
            }
        }

        internal object InstantiatePrefabForComponentInternal(Type componentType, UnityEngine.Object prefab,
            Transform parent, string name, List<TypeValuePair> args, InjectContext context)
        {
            var gameObject = CopyPrefab(prefab, parent, name, out var wasActive);
            // The copy's component of the asked type gets the extra arguments; when the prefab
            // does not carry one (a blank placeholder prefab), it is added.
            var component = gameObject.GetComponentInChildren(componentType, true);
            if (component == null && !componentType.IsAbstract && !componentType.IsInterface)
            {
                component = gameObject.AddComponent(componentType);
            }
            if (component == null)
            {
                throw new ZenjectException("Prefab '" + prefab.name + "' has no component '" + componentType + "'");
            }
            foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null)
                {
                    continue;
                }
                if (ReferenceEquals(behaviour, component))
                {
                    InjectMembers(behaviour, behaviour.GetType(), args, context);
                }
                else
                {
                    Inject(behaviour);
                }
            }
            InjectCarriedLater(gameObject);
            gameObject.SetActive(wasActive);
            return component;
        }

        // The new game object stays inactive until the component is injected, so it wakes injected.
        internal object InstantiateComponentOnNewGameObjectInternal(Type componentType, GameObjectOptions options,
            List<TypeValuePair> args, InjectContext context, Action<object> onConstructed)
        {
            var gameObject = (options ?? new GameObjectOptions()).CreateGameObject(this, context, componentType.Name);
            gameObject.SetActive(false);
            var component = InstantiateComponentInternal(componentType, gameObject, args, context, onConstructed);
            gameObject.SetActive(true);
            return component;
        }

        internal object InstantiateComponentInternal(Type componentType, GameObject gameObject, List<TypeValuePair> args,
            InjectContext context, Action<object> onConstructed)
        {
            var component = gameObject.AddComponent(componentType);
            onConstructed?.Invoke(component);
            InjectMembers(component, componentType, args, context);
            return component;
        }
    }
}
