using System;
using System.Linq;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Pooled edit context that groups optional position, rotation and scale sub-contexts for one
    /// Transform. All of its changes are sent on one stream of objects, so listeners must check the
    /// runtime type. A position and a scale both arrive as Vector3, so the type alone does not tell
    /// them apart.
    /// </summary>
    public class TransformContext : IEditContext
    {
        readonly UndoWrapper _undoWrapper;
        readonly Pool _pool;

        Transform _transform;
        Renderer _renderer;

        IEditContext _positionContext;
        IEditContext _rotationContext;
        IEditContext _scaleContext;

        // Events from the UI will update our modelData object, then we will be notified when
        // that object was modified through the _contextData.ValueChangeStream.  That event
        // will propagate to the UI.  We don't want to propagat events back to the UI while we
        // are syncing.  Also we want to do undo in the UI
        bool _isSetting;
        bool _changeEventQueued;

        readonly DisposeGroup _subscriptions = new DisposeGroup();
        readonly Subject<object> _valueChangeStream = new Subject<object>();

        public TransformContext(UndoWrapper undoWrapper, Pool pool)
        {
            _undoWrapper = undoWrapper;
            _pool = pool;
        }
        void IDisposable.Dispose()
        {
            Despawn();
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return Observable.Empty<bool>();
            }
        }

        /// <summary>
        /// The asserts require that the previous use was fully cleared by OnDespawned. Any
        /// sub-context may be null, and a null one gets no subscription.
        /// </summary>
        protected void OnSpawned(
            Transform transform,
            IEditContext positionContext,
            IEditContext rotationContext,
            IEditContext scaleContext)
        {
            Assert.IsNull(_transform);
            Assert.IsNull(_positionContext);
            Assert.IsNull(_rotationContext);
            Assert.IsNull(_scaleContext);
            Assert.That(_subscriptions.IsEmpty);

            _transform = transform;
            _positionContext = positionContext;
            _rotationContext = rotationContext;
            _scaleContext = scaleContext;

            // A null transform is allowed. Renderer is then null as well.
            if(_transform != null)
            {
                _renderer = _transform.GetComponent<Renderer>();
            }
            else
            {
                _renderer = null;
            }

            if(positionContext != null)
            {
                positionContext.ValueChangeStream.Subscribe(OnPositionContextChanged).AddTo(_subscriptions);
            }

            if(rotationContext != null)
            {
                rotationContext.ValueChangeStream.Subscribe(OnRotationContextChanged).AddTo(_subscriptions);
            }

            if(scaleContext != null)
            {
                scaleContext.ValueChangeStream.Subscribe(OnScaleContextChanged).AddTo(_subscriptions);
            }
        }

        /// <summary>
        /// The position, rotation and scale handlers share _isSetting and _changeEventQueued. A
        /// queued event is therefore sent by whichever setter is running, as that setter's own
        /// component.
        /// </summary>
        protected void OnPositionContextChanged()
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

            TriggerPositionChangeEvent();
        }
        protected void OnRotationContextChanged()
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

            TriggerRotationChangeEvent();
        }
        protected void OnScaleContextChanged()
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

            TriggerScaleChangeEvent();
        }


        /// <summary>
        /// Subscriptions are flushed before the sub-contexts are disposed, so a sub-context
        /// returning to its pool cannot call back into this context. This context owns the three
        /// sub-contexts and disposes them here.
        /// </summary>
        protected virtual void OnDespawned()
        {
            _subscriptions.Flush();

            _transform = null;

            if(_positionContext != null)
            {
                _positionContext.Dispose();
                _positionContext = null;
            }

            if(_rotationContext != null)
            {
                _rotationContext.Dispose();
                _rotationContext = null;
            }

            if(_scaleContext != null)
            {
                _scaleContext.Dispose();
                _scaleContext = null;
            }
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public Transform Transform
        {
            get
            {
                return _transform;
            }
        }

        public Renderer Renderer
        {
            get
            {
                return _renderer;
            }
        }

        public bool HasPositionContext
        {
            get
            {
                if(_positionContext == null)
                {
                    return false;
                }

                return true;
            }
        }

        public bool HasRotationContext
        {
            get
            {
                if(_rotationContext == null)
                {
                    return false;
                }

                return true;
            }
        }

        public bool HasScaleContext
        {
            get
            {
                if(_scaleContext == null)
                {
                    return false;
                }

                return true;
            }
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
            }
        }

        /// <summary>
        /// True only when the sub-context exists, reports that it is readable and returns a
        /// non-null value.
        /// </summary>
        public bool CanGetPositionValue
        {
            get
            {
                if(!HasPositionContext || !_positionContext.CanGetValue || _positionContext.Value == null)
                {
                    return false;
                }

                return true;
            }
        }

        public bool CanGetRotationValue
        {
            get
            {
                if(!HasRotationContext || !_rotationContext.CanGetValue || _rotationContext.Value == null)
                {
                    return false;
                }

                return true;
            }
        }

        public bool CanGetScaleValue
        {
            get
            {
                if(!HasScaleContext || !_scaleContext.CanGetValue || _scaleContext.Value == null)
                {
                    return false;
                }

                return true;
            }
        }

        public bool CanGetValue
        {
            get
            {
                // If we don't have any contexts, we will always have a single identity object, so it
                // is always settable
                return true;
            }
        }

        /// <summary>
        /// The whole transform counts as read-only if any present sub-context is read-only.
        /// </summary>
        public virtual bool IsReadOnly
        {
            get
            {
                if(_positionContext != null && _positionContext.IsReadOnly)
                {
                    return true;
                }

                if(_rotationContext != null && _rotationContext.IsReadOnly)
                {
                    return true;
                }

                if(_scaleContext != null && _scaleContext.IsReadOnly)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Throws if there is no position context. Check HasPositionContext first.
        /// </summary>
        public Vector3 PositionValue
        {
            get
            {
                return (Vector3)_positionContext.Value;
            }
            set
            {
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);
                // While this flag is set, sub-context change events are only recorded. One event
                // is sent after the assignment.
                _isSetting = true;
                _positionContext.Value = value;
                _isSetting = false;

                if(_changeEventQueued)
                {
                    _changeEventQueued = false;
                    TriggerPositionChangeEvent();
                }
            }
        }

        public Quaternion RotationValue
        {
            get
            {
                // Throws if there is no rotation context. Check HasRotationContext first.
                return (Quaternion)_rotationContext.Value;
            }
            set
            {
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);
                _isSetting = true;
                _rotationContext.Value = value;
                _isSetting = false;

                if(_changeEventQueued)
                {
                    _changeEventQueued = false;
                    TriggerRotationChangeEvent();
                }
            }
        }

        public Vector3 ScaleValue
        {
            get
            {
                // Always have a non-null scale context so we can bind UI on this
                if(_scaleContext != null)
                {
                    return (Vector3)_scaleContext.Value;
                }

                return Vector3.one;
            }
            set
            {
                Assert.That(!IsReadOnly);
                Assert.That(!_changeEventQueued);
                Assert.IsNotNull(_scaleContext);

                _isSetting = true;
                _scaleContext.Value = value;
                _isSetting = false;

                if(_changeEventQueued)
                {
                    _changeEventQueued = false;
                    TriggerScaleChangeEvent();
                }
            }
        }

        /// <summary>
        /// The combined value is always null, and assignments to it are ignored. Use the
        /// per-component properties instead.
        /// </summary>
        public object Value
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public object DefaultValue
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The default value is sent when the position value cannot currently be read.
        /// </summary>
        void TriggerPositionChangeEvent()
        {
            if(CanGetPositionValue)
            {
                _valueChangeStream.OnNext(PositionValue);
            }
            else
            {
                _valueChangeStream.OnNext(typeof(Vector3).GetDefaultValue());
            }
        }
        void TriggerRotationChangeEvent()
        {
            if(CanGetRotationValue)
            {
                _valueChangeStream.OnNext(RotationValue);
            }
            else
            {
                _valueChangeStream.OnNext(typeof(Quaternion).GetDefaultValue());
            }
        }
        void TriggerScaleChangeEvent()
        {
            if(CanGetScaleValue)
            {
                _valueChangeStream.OnNext(ScaleValue);
            }
            else
            {
                _valueChangeStream.OnNext(typeof(Vector3).GetDefaultValue());
            }
        }

        void TriggerChangeEvent()
        {
            if(CanGetValue)
            {
            }
            else
            {
            }
        }

        bool AllValuesAreEqual()
        {
            return true;
        }

        /// <summary>
        /// Returns null when an undo command is already open, so nested edits join the outer step.
        /// The label "Changed Rotation" is used for every change made through this context.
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
                return typeof(Transform);
            }
        }

        /// <summary>
        /// Spawn arguments are the transform followed by the position, rotation and scale
        /// sub-contexts, each of which may be null.
        /// </summary>
        public class Pool : MemoryPool<Transform, IEditContext, IEditContext, IEditContext, TransformContext>
        {
            protected override void OnDespawned(TransformContext item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(
                Transform transform,
                IEditContext positionContext,
                IEditContext rotationContext,
                IEditContext scaleContext,
                TransformContext item)
            {
                item.OnSpawned(transform, positionContext, rotationContext, scaleContext);
            }
        }
    }
}
