/*
 * Wires pointer and drag events from scene object views and hit point views to hover, selection,
 * focus and hit point actions. Initialize subscribes to the input manager's fallback pointer-down,
 * which clears every selection unless Shift is held, and hooks every existing and later-added hit
 * point view. Scene object views get handlers only from Reinitialize, which reads SceneObjectViews
 * at that moment, so views added later get none until it runs again. Those handlers live in a
 * separate CompositeDisposable that is cleared on each Reinitialize and on Dispose. Hit point
 * handlers go into each view's own ViewSubscriptions.
 */
using System;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class SceneInteractionHandler : DisposableCollectorBase , IInitializable
    {
        private readonly ExplorerSceneController _explorerSceneController;
        private readonly MenuActionHandler _menuActionHandler;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly IMgInputManager _inputManager;
        private readonly SceneManager _sceneManager;
        private readonly SignalBus _signalBus;

        /// <summary>
        /// Kept apart from this object's own disposables so Reinitialize can drop old view handlers
        /// and reuse the container; Clear disposes the contents but leaves it usable.
        /// </summary>
        private readonly CompositeDisposable _sceneObjectSubscriptions = new CompositeDisposable();

        /// <summary>
        /// Gates only double-click focus and hit point actions; hover and drag handling ignore it.
        /// </summary>
        private bool _isMouseInteractionEnabled = true;

        public SceneInteractionHandler(
            ExplorerSceneController explorerSceneController,
            MenuActionHandler menuActionHandler,
            ProductSceneSettings sceneSettings,
            IMgInputManager inputManager,
            SceneManager sceneManager,
            SignalBus signalBus)
        {
            _explorerSceneController = explorerSceneController;
            _menuActionHandler = menuActionHandler;
            _sceneSettings = sceneSettings;
            _inputManager = inputManager;
            _sceneManager = sceneManager;
            _signalBus = signalBus;
        }

        public void Initialize()
        {
            _inputManager.FallbackEvents.PointerDown.Subscribe(OnPointerDownFallback).AddTo(this);

            // Existing views are hooked first, because ObserveAdd reports only additions made
            // after subscribing.
            foreach (var item in _sceneManager.HitPointViews)
            {
                OnHitpointAdded(item);
            }
            _sceneManager.HitPointViewDictionary.ObserveAdd().Subscribe(OnHitpointAdded).AddTo(this);
        }

        public bool IsMouseInteractionEnabled
        {
            get { return _isMouseInteractionEnabled; }
            set { _isMouseInteractionEnabled = value; }
        }

        public override void Dispose()
        {
            _sceneObjectSubscriptions.Clear();
            base.Dispose();
        }

        public void Reinitialize()
        {
            _sceneObjectSubscriptions.Clear();
            for (int i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
            {
                var view = _sceneManager.SceneObjectViews[i];
                // view is declared inside the loop, so each lambda captures its own view.
                view.Control.Events.PointerEnter.Subscribe(args => OnMouseEnter(args, view)).AddTo(_sceneObjectSubscriptions);
                view.Control.Events.PointerExit.Subscribe(args => OnMouseExit(args, view)).AddTo(_sceneObjectSubscriptions);
                view.Control.Events.DragDestEnter.Subscribe(args => OnDragEnter(args, view)).AddTo(_sceneObjectSubscriptions);
                view.Control.Events.DragDestExit.Subscribe(args => OnDragExit(args, view)).AddTo(_sceneObjectSubscriptions);
                if (!_sceneSettings.Project.IsVrSelected)
                {
                    // Double-click focus is not wired when the project has VR selected.
                    view.Control.Events.PointerDoubleClick.Subscribe(args => OnMouseDoubleClick(args, view)).AddTo(_sceneObjectSubscriptions);
                }
            }
        }

        void OnPointerDownFallback()
        {
            if (!MtInput.IsShiftDown)
            {
                ClearSelection();
            }
        }

        private void OnMouseDoubleClick(IMgPointerClickArgs args, SceneObjectView view)
        {
            if (args.Button != MouseButtons.Left)
                return;

            // we hit nothing
            if (args.TargetControl == null || !_isMouseInteractionEnabled)
                return;

            // The view is selected only for the duration of the synchronous TryFire, so
            // FocusSignal handlers see it as selected; its previous selection state is then
            // restored.
            var wasSelected = view.IsSelected;
            view.IsSelected = true;
            _signalBus.TryFire<FocusSignal>();
            view.IsSelected = wasSelected;
        }

        void OnMouseEnter(IMgPointerEnterArgs args, SceneObjectView view)
        {
            if (args.TargetControl == null || !_sceneManager.Interactive)
                return; // we are not hitting anything

            // Hover highlighting is suppressed while AR is enabled.
            if (view.IsInteractable && !_explorerSceneController.IsArEnabled.Value)
            {
                view.IsHovered = true;
            }
        }

        void OnMouseExit(IMgPointerExitArgs args, SceneObjectView view)
        {
            // Exit clears hover without checking any flag, so a highlight cannot stay on after
            // interaction is disabled.
            view.IsHovered = false;
        }

        void OnDragEnter(IMgDragEnterArgs args, SceneObjectView view)
        {
            // A drag already accepted by another handler is left alone; Use marks this one so
            // later handlers skip it.
            if (args.IsUsed)
                return;

            if (args.DragTarget == null || !_sceneManager.Interactive)
                return; // we are not hitting anything

            if (view.IsInteractable)
            {
                // The drag is accepted even in AR; only the hover highlight depends on AR being
                // off.
                args.AcceptDragData(true);
                args.Use();
                if (!_explorerSceneController.IsArEnabled.Value)
                {
                    view.IsHovered = true;
                }
            }
        }

        void OnDragExit(IMgDragExitArgs args, SceneObjectView view)
        {
            view.IsHovered = false;
        }

        void ClearSelection()
        {
            for (int i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
            {
                _sceneManager.SceneObjectViews[i].IsSelected = false;
            }
        }

        void OnHitpointAdded(DictionaryAddEvent<Pid, HitPointView> addEvent)
        {
            OnHitpointAdded(addEvent.Value);
        }

        void OnHitpointAdded(HitPointView hitpoint)
        {
            // Tied to the hit point's ViewSubscriptions rather than to this handler, so the
            // subscription's lifetime follows the view.
            hitpoint.LayerClickedStream.Subscribe(args => OnHitPointLayerClicked(args, hitpoint)).AddTo(hitpoint.ViewSubscriptions);
        }

        void OnHitPointLayerClicked(HitPointView.LayerClickArgs args, HitPointView view)
        {
            if (!_isMouseInteractionEnabled || !_sceneManager.Interactive)
                return;

            // Only layers that are interactable and carry an action trigger anything; the view's
            // id, position and rotation are passed along with the layer id.
            if (args.Layer.Interactable && args.Layer.ActionType != ActionData.ActionTypes.None)
            {
                _menuActionHandler.TriggerActionFromHitpointLayer(view.Id, args.LayerId, Guid.Empty, view.Position, view.Rotation);
            }
        }
    }
}
