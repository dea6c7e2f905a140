// Stand-in of the game engine's Component and Behaviour: parts of a GameObject; a Behaviour can be
// enabled and disabled, which runs its OnEnable/OnDisable.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        readonly GameObject _gameObject;

        public Component()
        {
            _gameObject = GameObject.Constructing;
            if (!ReferenceEquals(_gameObject, null) && !(this is Transform && _gameObject.ComponentList.Count > 0))
                _gameObject.ComponentList.Add(this);
        }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public Component GetComponent(string type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => _gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public void GetComponents(Type type, List<Component> results) => _gameObject.GetComponents(type, results);
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => _gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => _gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => _gameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => _gameObject.GetComponentsInParent<T>(includeInactive);

        public void SendMessage(string methodName) => _gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => _gameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => _gameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
            => _gameObject.BroadcastMessage(methodName, parameter, options);

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            if (this is Transform && _gameObject.transform == this)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            OnDestroying();
            _gameObject.ComponentList.Remove(this);
            base.DestroyNow();
        }

        internal virtual void OnDestroying() { }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        bool _awoken;
        bool _onEnableCalled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!gameObject.activeInHierarchy) return;
                if (value) PlayerLoop.Activate(this);
                else Deactivated();
            }
        }

        public bool isActiveAndEnabled => _enabled && _onEnableCalled && gameObject.activeInHierarchy;

        // The GameObject became active in the hierarchy (or the behaviour was added to an active one, or enabled).
        internal void Activated()
        {
            if (!_awoken)
            {
                _awoken = true;
                PlayerLoop.Register(this);
                CallMessage("Awake");
                if (IsDestroyed || !gameObject.activeInHierarchy) return;
            }
            if (_enabled && !_onEnableCalled)
            {
                _onEnableCalled = true;
                PlayerLoop.Enabled(this);
                CallMessage("OnEnable");
            }
        }

        internal void Deactivated()
        {
            if (!_onEnableCalled) return;
            _onEnableCalled = false;
            CallMessage("OnDisable");
            PlayerLoop.Disabled(this, !gameObject.activeInHierarchy);
        }

        internal bool Awoken => _awoken;
        internal bool Running => _onEnableCalled && !IsDestroyed;

        internal virtual void CallMessage(string message) { }

        internal override void OnDestroying()
        {
            if (_onEnableCalled) Deactivated();
            if (_awoken) CallMessage("OnDestroy");
            PlayerLoop.Unregister(this);
        }
    }
}
