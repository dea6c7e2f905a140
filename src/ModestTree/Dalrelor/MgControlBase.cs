/*
 * A UI control component whose state and event wiring live in a serialized MgControlImpl, exposed
 * through both IMgControlBase and IMgElementBase, while the element's name, gameObject, transform
 * and enabled members forward to the UIBehaviour base.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ModestTree;
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Dalrelor
{
    // Note: Do not use [SerializeField] with the events
    // This will cause too much work for unity when serializing/deserializing (when
    // instantiating etc)

    [RequireComponent(typeof(MgUnityInputDispatcher))]
    public class MgControlBase : UIBehaviour, IMgControlBase
    {
        [SerializeField]
        protected MgControlImpl _impl = new MgControlImpl();

        public IMgControlEvents Events
        {
            get { return _impl.GetEvents(this); }
        }

        MgControlImpl IMgControlBase.Impl
        {
            get { return _impl; }
        }
        MgElementImpl IMgElementBase.Impl
        {
            get { return _impl; }
        }

        /// <summary>
        /// Base teardown runs first, then the impl's disposables are flushed, so subscriptions held
        /// by the impl end with the component.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            _impl.FlushDisposables();
        }

        string IMgElementBase.name
        {
            get { return base.name; }
            set { base.name = value; }
        }
        GameObject IMgElementBase.gameObject { get { return base.gameObject; } }
        Transform IMgElementBase.transform { get { return base.transform; } }
        bool IMgElementBase.enabled
        {
            get { return base.enabled; }
            set { base.enabled = value; }
        }
    }
}
