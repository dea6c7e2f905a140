/*
 * Routes pointer input while the interact tool is selected. A left click on an interactable scene
 * object triggers that object's menu action. Clicks, presses, releases and drags on objects, and
 * layer clicks on hit point views, are also passed to whatever handler the execution manager's
 * scene picks for that interaction. OnSelected fills two subscription sets and OnDeselected clears
 * both, so this forwarding only runs between those calls. Each view's interactability is
 * recomputed when the scene manager reports an action change and when the tool is selected.
 */
using System;
using ModestTree.Dalrelor;
using UniRx;
using ModestTree.Util;
using ModestTree.Mellevo.Explorer.PlayerApi;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class InteractToolHandler : ObjectInteractionTool, IInitializable
    {
        private readonly TeakExecutionManager _teakExecutionManager;
        private readonly MenuActionHandler _menuActionHandler;
        private readonly SceneInteractionHandler _sceneInteractionHandler;

        /// <summary>
        /// Subscriptions made in OnSelected; clearing them in OnDeselected keeps repeated select
        /// and deselect cycles from stacking duplicate handlers.
        /// </summary>
        private readonly CompositeDisposable _primarySubscriptions = new();
        /// <summary>
        /// Kept apart from the primary set because it is rebuilt every time the hit point view
        /// dictionary changes.
        /// </summary>
        private readonly CompositeDisposable _hitPointSubscriptions = new();

        public InteractToolHandler(
            TeakExecutionManager teakExecutionManager,
            MenuActionHandler menuActionHandler,
            SceneInteractionHandler sceneInteractionHandler)
        {
            _teakExecutionManager = teakExecutionManager;
            _menuActionHandler = menuActionHandler;
            _sceneInteractionHandler = sceneInteractionHandler;
        }

        public void Initialize()
        {
            Type = ToolType.Interact;
            Icon = GetIcon("SelectionToolIcon");
            UiVisibilityKey = null;
            VisibleToolStates = ToolSceneState.All;

            // The base class subscribes ObjectMouseClicked to OnMouseClick for the tool's whole
            // lifetime. OnSelected adds a second subscription to the same stream, so while the
            // tool is selected one click reaches both OnMouseClick and OnTeakMouseClick.
            InteractionTypes = ObjectInteractions.Click;
            SetupObjectInteractions();
            SetupObjectInteractivity();
        }

        public override void OnSelected()
        {
            // The base call sets _isEnabled and runs this class's ApplyObjectInteractivity
            // override. UpdateSceneObjectInteractable returns early while _isEnabled is false, so
            // this call has to run first.
            base.OnSelected();

            _sceneManager.ObjectMouseClicked.Subscribe(OnTeakMouseClick).AddTo(_primarySubscriptions);
            _sceneManager.ObjectDragSourceStart.Subscribe(OnTeakDragStart).AddTo(_primarySubscriptions);
            _sceneManager.ObjectDragSourceTick.Subscribe(OnTeakDragTick).AddTo(_primarySubscriptions);
            _sceneManager.ObjectDragSourceEnd.Subscribe(OnTeakDragEnd).AddTo(_primarySubscriptions);
            _sceneManager.ObjectMouseDown.Subscribe(OnTeakMouseDown).AddTo(_primarySubscriptions);
            _sceneManager.ObjectMouseUp.Subscribe(OnTeakMouseUp).AddTo(_primarySubscriptions);
            // Any add, remove, reset or replace rebuilds the whole hit point subscription set
            // instead of patching it.
            _sceneManager.HitPointViewDictionary.ObserveAdd().Subscribe(_ => UpdateHitPointSubscriptions()).AddTo(_primarySubscriptions);
            _sceneManager.HitPointViewDictionary.ObserveRemove().Subscribe(_ => UpdateHitPointSubscriptions()).AddTo(_primarySubscriptions);
            _sceneManager.HitPointViewDictionary.ObserveReset().Subscribe(_ => UpdateHitPointSubscriptions()).AddTo(_primarySubscriptions);
            _sceneManager.HitPointViewDictionary.ObserveReplace().Subscribe(_ => UpdateHitPointSubscriptions()).AddTo(_primarySubscriptions);
            // This first build covers hit point views that existed before the tool was selected.
            UpdateHitPointSubscriptions();
        }

        public override void OnDeselected()
        {
            base.OnDeselected();

            // Cleanup
            _primarySubscriptions.Clear();
            _hitPointSubscriptions.Clear();
        }

        protected override void SetupObjectInteractivity()
        {
            // Overrides the base free-play root subscription. It lives as long as the tool does,
            // but UpdateSceneObjectInteractable ignores changes while the tool is not selected.
            _sceneManager.ObjectHasAnyActionChanged
                .Subscribe(UpdateSceneObjectInteractable)
                .AddTo(this);
        }

        protected override void ApplyObjectInteractivity()
        {
            foreach (var view in _sceneManager.SceneObjectViews)
            {
                UpdateSceneObjectInteractable(view);
            }
        }

        private void UpdateHitPointSubscriptions()
        {
            // In UniRx, Clear disposes every held subscription, so each current hit point view
            // ends up with exactly one click subscription after the loop.
            _hitPointSubscriptions.Clear();

            foreach (var view in _sceneManager.HitPointViews)
            {
                view.LayerClickedStream.Subscribe(OnTeakMouseClick).AddTo(_hitPointSubscriptions);
            }
        }

        private void UpdateSceneObjectInteractable(SceneObjectView view)
        {
            if (!_isEnabled)
            {
                return;
            }

            // An interaction that is active on the view makes it interactable whatever its action
            // type is.
            if (_teakExecutionManager.Scene.IsInteractionActive(view))
            {
                view.IsInteractable = true;
                return;
            }

            // ObjectClick actions follow a global switch on the execution manager. Any other
            // action type is interactable unless it is None. Example: ActionType None with no
            // active interaction gives false.
            if (view.ActionType.Value == ActionData.ActionTypes.ObjectClick)
            {
                view.IsInteractable = _teakExecutionManager.IsObjectClickActionsEnabled;
            }
            else
            {
                view.IsInteractable = view.ActionType.Value != ActionData.ActionTypes.None;
            }
        }

        protected override void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            // Only left clicks that hit a control are handled, and only while the tool is
            // selected.
            if (args.Args.TargetControl == null ||
                args.Args.Button != MouseButtons.Left ||
                !_isEnabled)
            {
                return;
            }

            // Selection is cleared before the interactable check, so clicking a non-interactable
            // object still deselects everything.
            ClearSelection();

            if (!args.Sender.IsInteractable)
            {
                return;
            }

            args.Sender.IsSelected = true;
            _menuActionHandler.TriggerActionFromSceneObject(args.Sender.Id, Guid.Empty, args.Sender.Position, args.Sender.Rotation);
        }

        /// <summary>
        /// Asks the scene for the best click handler for this hit point layer click and forwards
        /// the click to it with the scene transform; nothing happens if no handler is found. This
        /// handler does not check _isEnabled because it is subscribed only while the tool is
        /// selected.
        /// </summary>
        private void OnTeakMouseClick(HitPointView.LayerClickArgs args)
        {
            if (_teakExecutionManager.Scene.FindBestInteractionHandler(args.MgClickArgs,
                    TeakInteractionHandlerBase.ObjectInteractions.Click,
                    out var interactionHandler,
                    out var sceneTransform))
            {
                interactionHandler.OnMouseClick(sceneTransform, args.MgClickArgs);
            }
        }

        /// <summary>
        /// Same lookup and forward as the hit point overload, but for clicks reported on scene
        /// objects.
        /// </summary>
        private void OnTeakMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            if (_teakExecutionManager.Scene.FindBestInteractionHandler(args.Args,
                    TeakInteractionHandlerBase.ObjectInteractions.Click,
                    out var interactionHandler,
                    out var sceneTransform))
            {
                interactionHandler.OnMouseClick(sceneTransform, args.Args);
            }
        }

        /// <summary>
        /// Same pattern for a press, using the MouseDown interaction kind. The release and drag
        /// handlers below also follow it, each asking for the interaction kind that matches its
        /// event.
        /// </summary>
        private void OnTeakMouseDown(SceneManager.SceneObjectHandlerArgs<IMgPointerDownArgs> args)
        {
            if (_teakExecutionManager.Scene.FindBestInteractionHandler(args.Args,
                    TeakInteractionHandlerBase.ObjectInteractions.MouseDown,
                    out var interactionHandler,
                    out var sceneTransform))
            {
                interactionHandler.OnMouseDown(sceneTransform, args.Args);
            }
        }

        private void OnTeakMouseUp(SceneManager.SceneObjectHandlerArgs<IMgPointerUpArgs> args)
        {
            if (_teakExecutionManager.Scene.FindBestInteractionHandler(args.Args,
                    TeakInteractionHandlerBase.ObjectInteractions.MouseUp,
                    out var interactionHandler,
                    out var sceneTransform))
            {
                interactionHandler.OnMouseUp(sceneTransform, args.Args);
            }
        }

        private void OnTeakDragStart(SceneManager.SceneObjectHandlerArgs<IMgDragStartArgs> args)
        {
            if (_teakExecutionManager.Scene.FindBestInteractionHandler(args.Args,
                    TeakInteractionHandlerBase.ObjectInteractions.DragStart,
                    out var interactionHandler,
                    out var sceneTransform))
            {
                interactionHandler.OnDragStart(sceneTransform, args.Args);
            }
        }

        private void OnTeakDragTick(SceneManager.SceneObjectHandlerArgs<IMgDragTickArgs> args)
        {
            if (_teakExecutionManager.Scene.FindBestInteractionHandler(args.Args,
                    TeakInteractionHandlerBase.ObjectInteractions.DragTick,
                    out var interactionHandler,
                    out var sceneTransform))
            {
                interactionHandler.OnDragTick(sceneTransform, args.Args);
            }
        }

        private void OnTeakDragEnd(SceneManager.SceneObjectHandlerArgs<IMgDragEndArgs> args)
        {
            if (_teakExecutionManager.Scene.FindBestInteractionHandler(args.Args,
                    TeakInteractionHandlerBase.ObjectInteractions.DragEnd,
                    out var interactionHandler,
                    out var sceneTransform))
            {
                interactionHandler.OnDragEnd(sceneTransform, args.Args);
            }
        }
    }
}
