using System;
using System.Linq;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Pooled edit context for one object's scale as a Vector3. It uses the same coalescing of
    /// change events as the position and rotation contexts.
    /// </summary>
    public class SceneObjectScaleContext : IEditContext
    {
        readonly UndoWrapper _undoWrapper;
        readonly Pool _pool;

        ITransformContextData _contextData;

        // Events from the UI will update our modelData object, then we will be notified when
        // that object was modified through the _contextData.ValueChangeStream.  That event
        // will propagate to the UI.  We don't want to propagat events back to the UI while we
        // are syncing.  Also we want to do undo in the UI
        bool _isSetting;
        bool _changeEventQueued;

        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly Subject<object> _valueChangeStream = new Subject<object>();

        public SceneObjectScaleContext(UndoWrapper undoWrapper, Pool pool)
        {
            _undoWrapper = undoWrapper;
            _pool = pool;
        }
        void IDisposable.Dispose()
        {
            Despawn();
        }
        /// <summary>
        /// Only drops the reference and does not dispose _contextData.
        /// </summary>
        void OnDespawned()
        {
            _subscriptions.Dispose();
            _contextData = null;
        }
        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return Observable.Empty<bool>();
            }
        }

        /// <summary>
        /// Runs when the context is taken from the pool. Subscriptions are added to _subscriptions.
        /// </summary>
        protected void OnSpawned(ITransformContextData transformContextData)
        {
            _contextData = transformContextData;

            _contextData.ValueChangeStream.Subscribe(OnSubContextChanged).AddTo(_subscriptions);
        }
        protected void OnSubContextChanged()
        {
            if(_isSetting)
            {
                // This indicates that our context data changed while we were setting it through this.Value.  This isn't too
                // unreasonable in much of our SetupContext.GetObjectsValue implementations because they will be doing things
                // like this:
                //    objectContext.Vector3Context.Value = MyVector3Value;
                //    objectContext.Vector3Context.Color = MyColor;
                // Since changing the Vector3Context.Value will fire an on-changed event, it makes sense from a UI perspective
                // to fire an event only after all settings have been applied.  This also makes it more convenient for the UI,
                // because UITKit DataBinder (and also our own UiCoreBindings) isn't built to synchronize if this ever happens
                _changeEventQueued = true;
                return;
            }

            TriggerChangeEvent();
        }

        public object Value
        {
            get
            {
                return _contextData.Scale;
            }
            set
            {
                // A queued event left over from an earlier set would be merged into this one. The
                // assert catches that.
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);
                // While this flag is set, change notifications are only recorded. One event
                // follows the assignment.
                _isSetting = true;
                _contextData.Scale = (Vector3)value;
                _isSetting = false;

                if(_changeEventQueued)
                {
                    _changeEventQueued = false;
                    TriggerChangeEvent();
                }
            }
        }

        public object DefaultValue
        {
            get
            {
                return ValueType.GetDefaultValue();
            }
        }

        /// <summary>
        /// Returns null when an undo command is already open, so nested edits join the outer step.
        /// </summary>
        public IDisposable BeginChange()
        {
            if(_undoWrapper.IsCommandStarted)
            {
                return null;
            }

            return _undoWrapper.Start("Changed Scale");
        }

        public Type ValueType
        {
            get
            {
                return typeof(Vector3);
            }
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
            }
        }

        public bool CanGetValue
        {
            get
            {
                return _contextData.CanGetScaleValue;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return _contextData.IsReadOnly;
            }
        }

        /// <summary>
        /// An unreadable scale is shown as Vector3.one, the neutral scale, rather than zero.
        /// </summary>
        void TriggerChangeEvent()
        {
            if(_contextData != null)
            {
                if(CanGetValue)
                {
                    _valueChangeStream.OnNext(Value);
                }
                else
                {
                    _valueChangeStream.OnNext(Vector3.one);
                }
            }
        }

        public class Pool : MemoryPool<ITransformContextData, SceneObjectScaleContext>
        {
            protected override void OnDespawned(SceneObjectScaleContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(
                ITransformContextData sceneObjectContextData, SceneObjectScaleContext item)
            {
                item.OnSpawned(sceneObjectContextData);
            }
        }
    }
}
