/*
 * MonoBehaviour base that declares Unity's lifecycle and UI messages as empty virtual methods, so
 * subclasses can override them and call base. It also exposes liveness checks.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public abstract class MgMonoBehaviourEvents : MonoBehaviour
    {
        public bool IsActive
        {
            get { return !IsDestroyed && isActiveAndEnabled; }
        }

        protected virtual void Awake()
        {}

        protected virtual void OnEnable()
        {}

        protected virtual void Start()
        {}

        protected virtual void OnDisable()
        {}

        protected virtual void OnDestroy()
        {}

        protected virtual void OnRectTransformDimensionsChange()
        {}

        protected virtual void OnBeforeTransformParentChanged()
        {}

        protected virtual void OnTransformParentChanged()
        {}

        protected virtual void OnDidApplyAnimationProperties()
        {}

        protected virtual void OnCanvasGroupChanged()
        {}

        protected virtual void OnCanvasHierarchyChanged()
        {}

        public bool IsDestroyed
        {
            // UnityEngine.Object overloads ==, so this is true once the component has been
            // destroyed even though the C# reference still exists; IsActive relies on it.
            get { return this == null; }
        }
    }
}
