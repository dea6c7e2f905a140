using System;
using System.Linq;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Pooled edit context for one object's rotation as a Quaternion. It batches change events
    /// while Value is being set, in the same way as the position context.
    /// </summary>
    public class SceneObjectRotationContext : IEditContext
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

        public SceneObjectRotationContext(UndoWrapper undoWrapper, Pool pool)
        {
            _undoWrapper = undoWrapper;
            _pool = pool;
        }
        /// <summary>
        /// Disposing returns the context to its pool, so the instance may be reused afterwards.
        /// </summary>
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
                return _contextData.Rotation;
            }
            set
            {
                // A queued event left over from an earlier set would be merged into this one. The
                // assert catches that.
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);
                // While this flag is set, change notifications from _contextData are only
                // recorded. One event is sent after the assignment finishes.
                _isSetting = true;
                _contextData.Rotation = (Quaternion)value;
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
        /// Callers must expect a null handle.
        /// </summary>
        public IDisposable BeginChange()
        {
            if(_undoWrapper.IsCommandStarted)
            {
                return null;
            }

            return _undoWrapper.Start("Changed Rotation");
        }

        public Type ValueType
        {
            get
            {
                return typeof(Quaternion);
            }
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
            }
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return Observable.Empty<bool>();
            }
        }

        public bool CanGetValue
        {
            get
            {
                return _contextData.CanGetRotationValue;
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
        /// When the rotation cannot be read, the UI gets Quaternion.identity, meaning no rotation.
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
                    _valueChangeStream.OnNext(Quaternion.identity);
                }
            }
        }

        public class Pool : MemoryPool<ITransformContextData, SceneObjectRotationContext>
        {
            protected override void OnDespawned(SceneObjectRotationContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(
                ITransformContextData sceneObjectContextData, SceneObjectRotationContext item)
            {
                item.OnSpawned(sceneObjectContextData);
            }
        }
    }
}
