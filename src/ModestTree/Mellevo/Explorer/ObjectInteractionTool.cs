/*
 * Base for tools that react to pointer events on scene objects. A subclass sets InteractionTypes
 * and then calls SetupObjectInteractions, which subscribes the matching SceneManager streams to
 * the virtual handlers for the tool's lifetime. SetupObjectInteractivity reapplies interactivity
 * when the set of free-play roots changes. _isEnabled follows OnSelected and OnDeselected, and the
 * handlers check it so that events arriving while another tool is active are ignored.
 */
using System;
using ModestTree.Dalrelor;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public abstract class ObjectInteractionTool : Tool
    {
        [Inject]
        protected readonly SceneManager _sceneManager;

        /// <summary>
        /// True only between OnSelected and OnDeselected; subclasses read it to ignore events.
        /// </summary>
        protected bool _isEnabled;

        /// <summary>
        /// Only these kinds can be wired by SetupObjectInteractions. Other pointer streams are
        /// subscribed directly by subclasses.
        /// </summary>
        [Flags]
        public enum ObjectInteractions
        {
            None = 0,
            Click = 1 << 0,
            DragStart = 1 << 1,
            DragEnd = 1 << 2,
        }
        public ObjectInteractions InteractionTypes;

        public override void Dispose()
        {
            base.Dispose();
            DisposeObjectInteractivity();
        }

        protected void SetupObjectInteractions()
        {
            // The flags are read only once, so changing InteractionTypes later adds no
            // subscriptions, and calling this twice subscribes twice.
            if (InteractionTypes.HasFlag(ObjectInteractions.Click))
            {
                _sceneManager.ObjectMouseClicked.Subscribe(OnMouseClick).AddTo(this);
            }
            if (InteractionTypes.HasFlag(ObjectInteractions.DragStart))
            {
                _sceneManager.ObjectDragSourceStart.Subscribe(OnDragStart).AddTo(this);
            }
            if (InteractionTypes.HasFlag(ObjectInteractions.DragEnd))
            {
                _sceneManager.ObjectDragSourceEnd.Subscribe(OnDragEnd).AddTo(this);
            }
        }

        public void ClearSelection()
        {
            for (int i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
            {
                _sceneManager.SceneObjectViews[i].IsSelected = false;
            }
        }

        public override void OnSelected()
        {
            _isEnabled = true;
            // Interactivity is reapplied each time the tool becomes active.
            ApplyObjectInteractivity();
        }

        public override void OnDeselected()
        {
            _isEnabled = false;
        }

        protected virtual void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args) { }
        protected virtual void OnDragStart(SceneManager.SceneObjectHandlerArgs<IMgDragStartArgs> args) { }
        protected virtual void OnDragEnd(SceneManager.SceneObjectHandlerArgs<IMgDragEndArgs> args) { }

        protected virtual void SetupObjectInteractivity()
        {
            _sceneManager.FreePlayRootViews.ObserveCountChanged().Subscribe(_ => OnFreePlayRootChanged()).AddTo(this);
        }

        protected virtual void ApplyObjectInteractivity()
        {
            // The main root tree is applied first with false, then each free-play root with true.
            _sceneManager.ApplyObjectInteractivityRecursively(_sceneManager.RootView.Value, false);
            foreach (var view in _sceneManager.FreePlayRootViews)
            {
                _sceneManager.ApplyObjectInteractivityRecursively(view, true);
            }
        }

        protected virtual void DisposeObjectInteractivity()
        {
        }

        /// <summary>
        /// Count changes lead to a reapply only while the tool is selected; OnSelected reapplies in
        /// any case.
        /// </summary>
        private void OnFreePlayRootChanged()
        {
            if (!_isEnabled)
            {
                return;
            }
            ApplyObjectInteractivity();
        }
    }
}
