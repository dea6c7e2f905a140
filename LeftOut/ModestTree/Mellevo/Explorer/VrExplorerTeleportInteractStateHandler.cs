/*
 * Handles a VR controller in the explorer: it tracks what the controller points at, and on trigger
 * press grabs either an interactable or a scene object. With a scene object, what happens depends
 * on free mode and its type. Grabbed scene objects follow a dummy transform that is a child of the
 * controller body. Update sends the dummy's pose to the transform sync manager every frame, and
 * release sends the final pose; for inspect grabs this includes a throw velocity taken from the
 * last two frames. Attach subscribes to the controller, signal and state streams. Free draw, free
 * mode, free mode type and state changes each end an ongoing use.
 */
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using VRTK;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Carries a bool; Attach routes each value to UpdateTeleport.
    /// </summary>
    public class UpdateTeleportingState : Signal<UpdateTeleportingState, bool>
    {
        [Inject]
        public UpdateTeleportingState()
        {
        }
    }

    public class CancelTeleportingState : Signal<CancelTeleportingState>
    {
        [Inject]
        public CancelTeleportingState()
        {
        }
    }

    public class VrExplorerTeleportInteractStateHandler : VrBasicTeleportStateHandler
    {
        PlayerUiCommand.ToggleSceneObjectVisibility _toggleVisibilityCommand;
        PlayerUiCommand.ToggleSceneObjectHighlight _toggleHighlightCommand;
        PlayerUiCommand.ToggleSceneObjectEffect _toggleEffectCommand;
        SceneObjectTransformSyncManager _sceneObjectTransformSyncManager;
        UpdateTeleportingState _updateTeleportingState;
        CancelTeleportingState _cancelTeleportingState;
        PermissionsManager _permissionsManager;
        FreeModeTypeSignal _freeModeTypeSignal;
        VrTeleportHandler _teleportHandler;
        PlayerToolState _playerToolState;
        ShowMenuCommand _showMenuCommand;
        FreeDrawSignal _freeDrawSignal;
        FreeModeSignal _freeModeSignal;
        VrMenuHandler _vrMenuHandler;
        SceneManager _sceneManager;
        StateManager _stateManager;
        ExplorerClient _client;

        [SerializeField] GameObject _mainCanvas = null;
        [SerializeField] MgText _titleText = null;
        [SerializeField] VrToolWheel _vrToolWheel = null;

        /// <summary>
        /// The current free-mode tool. It picks the action in OnSceneObjectUse and decides in
        /// OnFreeModeTypeChanged whether an edit grab survives.
        /// </summary>
        FreeModeType _freeModeType;

        /// <summary>
        /// True from a trigger press that started a use until UsingCleanup runs. While set,
        /// selection changes are ignored.
        /// </summary>
        bool _isUsing;
        bool _isDrawing;
        bool _freeModeActive;
        float _lastTouchPosition;
        float _normalizedValue;

        /// <summary>
        /// _currentTouched is the hovered interactable. _currentModel is the one actually grabbed
        /// and reparented to the controller.
        /// </summary>
        VrInteractable _currentTouched;
        VrInteractable _currentModel;
        SceneObjectView _laseredObject;
        SceneObjectView _currentTouchedSceneObject;
        /// <summary>
        /// An inspect grab moves the real object through StartSceneObjectMove. An edit grab moves a
        /// dummy copy through StartDummySceneObjectMove.
        /// </summary>
        SceneObjectView _interactGrabbedSceneObject;
        SceneObjectView _editGrabbedSceneObject;

        Transform _controllerBodyTransform;
        /// <summary>
        /// The grabbed interactable's parent from before the grab, put back on release.
        /// </summary>
        Transform _restoreInspectParentTransform;

        /// <summary>
        /// A child of the controller body, so it moves with the controller. Setting it to the
        /// object's pose on grab keeps the object's offset from the hand.
        /// </summary>
        Transform _dummy;

        /// <summary>
        /// The last two dummy positions, sampled in Update during an inspect grab. Their difference
        /// over Time.deltaTime is the throw velocity on release.
        /// </summary>
        Vector3 _previousPosition;
        Vector3 _currentPosition;

        /// <summary>
        /// Zenject method injection; it only stores the references.
        /// </summary>
        [Inject]
        public void Constructor(
            PlayerUiCommand.ToggleSceneObjectVisibility toggleVisibilityCommand,
            PlayerUiCommand.ToggleSceneObjectHighlight toggleHighlightCommand,
            PlayerUiCommand.ToggleSceneObjectEffect toggleEffectCommand,
            SceneObjectTransformSyncManager sceneObjectTransformSyncManager,
            UpdateTeleportingState updateTeleportingState,
            CancelTeleportingState cancelTeleportingState,
            PermissionsManager permissionsManager,
            FreeModeTypeSignal freeModeTypeSignal,
            VrTeleportHandler teleportHandler,
            PlayerToolState playerToolState,
            ShowMenuCommand showMenuCommand,
            FreeDrawSignal freeDrawSignal,
            FreeModeSignal freeModeSignal,
            VrMenuHandler vrMenuHandler,
            SceneManager sceneManager,
            StateManager stateManager,
            ExplorerClient client)
        {
            _toggleVisibilityCommand = toggleVisibilityCommand;
            _toggleHighlightCommand = toggleHighlightCommand;
            _toggleEffectCommand = toggleEffectCommand;
            _sceneObjectTransformSyncManager = sceneObjectTransformSyncManager;
            _updateTeleportingState = updateTeleportingState;
            _cancelTeleportingState = cancelTeleportingState;
            _permissionsManager = permissionsManager;
            _freeModeTypeSignal = freeModeTypeSignal;
            _teleportHandler = teleportHandler;
            _playerToolState = playerToolState;
            _showMenuCommand = showMenuCommand;
            _freeDrawSignal = freeDrawSignal;
            _freeModeSignal = freeModeSignal;
            _vrMenuHandler = vrMenuHandler;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _client = client;
        }

        public override void Attach()
        {
            base.Attach();
            // Every subscription is added to _disposeGroup, which comes from the base class.
            _updateTeleportingState.AsObservable.Subscribe(UpdateTeleport).AddTo(_disposeGroup);
            _cancelTeleportingState.AsObservable.Subscribe(CancelTeleport).AddTo(_disposeGroup);
            _controller.IsConnectedStream.Subscribe(IsConnectedChanged).AddTo(_disposeGroup);
            _controller.SelectionChangedStream.Subscribe(ControllerSelectionChanged).AddTo(_disposeGroup);
            // Skip(1) drops the first value the trigger stream emits, so that value never starts
            // or ends a use.
            _controller.TriggerPressStream.Skip(1).Subscribe(ControllerTriggerChanged).AddTo(_disposeGroup);
            _controller.MenuPressStream.Subscribe(ControllerMenuChanged).AddTo(_disposeGroup);
            _freeModeTypeSignal.AsObservable.Subscribe(OnFreeModeTypeChanged).AddTo(_disposeGroup);
            _freeDrawSignal.AsObservable.Subscribe(OnFreeDrawChanged).AddTo(_disposeGroup);
            _freeModeSignal.AsObservable.Subscribe(OnFreeModeChanged).AddTo(_disposeGroup);
            _showMenuCommand.AsObservable.Subscribe(OnShowMenu).AddTo(_disposeGroup);
            _stateManager.ActiveStateChangedStream.Subscribe(OnStateChanged).AddTo(_disposeGroup);

            ToogleTitleText(true);

            //Create our dummy to use as a moving reference.
            //We keep our original touch info while we are manipulating our objects
            _dummy = new GameObject().transform;
            _dummy.SetParent(_controllerBodyTransform);
        }

        public override void Detach()
        {
            ToogleTitleText(false);
            // The tool wheel is an optional serialized reference, so null is allowed.
            _vrToolWheel?.Detach();
            base.Detach();
        }

        public override void Update()
        {
            base.Update();

            // Only one branch runs per frame, and the inspect grab is checked first. The position
            // shift feeds the throw velocity in OnInspectRelaseObject.
            if (_interactGrabbedSceneObject != null)
            {
                _previousPosition = _currentPosition;
                _currentPosition = _dummy.position;
                _sceneObjectTransformSyncManager.UpdateSceneObjectMove(_interactGrabbedSceneObject.Id, _dummy.position, _dummy.rotation);
            }
            else if (_editGrabbedSceneObject != null)
            {
                _sceneObjectTransformSyncManager.UpdateDummySceneObjectMove(_editGrabbedSceneObject.Id, _dummy.position, _dummy.rotation);
            }
        }

        void ControllerMenuChanged(bool newValue)
        {
            // Only the press toggles the menu; the release is ignored.
            if (newValue)
            {
                _vrMenuHandler.Toggle();
            }
        }

        void OnShowMenu(bool show)
        {
            _vrMenuHandler.Show(show);
        }

        //Default setup
        void IsConnectedChanged(bool newValue)
        {
            // On connect, the canvas is placed at the touchpad point with its collider off, and
            // the dummy is moved under the body transform. A disconnect changes nothing.
            if (newValue)
            {
                var attach = _controller.GetAttachTransform(VrControllerAttachPoint.Touchpad);
                _mainCanvas.transform.position = attach.position;
                _mainCanvas.transform.rotation = attach.rotation;
                _mainCanvas.GetComponent<BoxCollider>().enabled = false;

                _controllerBodyTransform = _controller.GetAttachTransform(VrControllerAttachPoint.Body);
                if (_dummy != null)
                {
                    _dummy.SetParent(_controllerBodyTransform);
                }

                //This is how we initalize our tool wheel and pass in our controller for use
                _vrToolWheel?.Attach(_controller);
            }
        }

        protected override void TeleportingStateChanged(bool isTeleporting)
        {
            // The condition amounts to "offline or presenter", so an online viewer who is not the
            // presenter leaves the teleport points as they are.
            if (!_client.IsOnline || (_client.IsOnline && _client.IsPresenter))
            {
                _teleportHandler.ToggleTeleportPoints(isTeleporting);
            }

            // The menu is hidden when teleporting starts, and nothing is done when it ends.
            if (isTeleporting)
            {
                _vrMenuHandler.Show(false);
            }
            base.TeleportingStateChanged(isTeleporting);
        }

        void ToogleTitleText(bool active)
        {
            _titleText.gameObject.SetActive(active);
        }

        /// <summary>
        /// A state change ends any use and clears both touched references. The setters clear the
        /// title text.
        /// </summary>
        void OnStateChanged()
        {
            if (_isUsing)
            {
                UsingCleanup();
            }

            SetCurrentInteractTouched(null);
            SetCurrentSceneObjectTouched(null);
        }

        void OnFreeDrawChanged(bool newValue)
        {
            _isDrawing = newValue;
            // Starting to draw during a use aborts it. Stopping drawing only updates the flag.
            if (_isDrawing && _isUsing)
            {
                UsingCleanup();
                CleanupSelection();
            }
        }

        void OnFreeModeChanged(bool active)
        {
            _freeModeActive = active;
            // Any free mode change during a use aborts it, whether free mode is turned on or off.
            if (_isUsing)
            {
                UsingCleanup();
                CleanupSelection();
            }
        }

        void OnFreeModeTypeChanged(FreeModeType freeModeType)
        {
            _freeModeType = freeModeType;
            // Leaving Move releases an edit grab. Any type change releases an inspect grab.
            if (_editGrabbedSceneObject != null && _freeModeType != FreeModeType.Move)
            {
                OnEditReleaseObject(_editGrabbedSceneObject);
            }

            if (_interactGrabbedSceneObject != null)
            {
                OnInspectRelaseObject(_interactGrabbedSceneObject);
            }
        }

        void ControllerSelectionChanged()
        {
            // Selection is frozen while using or drawing, so the grabbed target stays the touched
            // one.
            if (_isUsing || _isDrawing)
            {
                return;
            }

            // The first selection wins. A VrInteractable is preferred in that selection, and
            // invisible scene objects are skipped. With no match, both touched references are
            // cleared.
            foreach (var selection in _controller.CurrentSelections)
            {
                VrInteractable interact = selection.Selected.GetComponent<VrInteractable>();
                if (interact != null)
                {
                    SetCurrentInteractTouched(interact);
                    return;
                }

                var mono = selection.Selected.GetComponent<MgMonoControl>();
                if (mono != null)
                {
                    var secene = mono.MainTag as SceneObjectView;
                    if (secene != null && secene.IsVisible)
                    {
                        SetCurrentSceneObjectTouched(secene);
                        return;
                    }
                }
            }

            CleanupSelection();
        }

        void CleanupSelection()
        {
            SetCurrentInteractTouched(null);
            SetCurrentSceneObjectTouched(null);
        }

        void ControllerTriggerChanged(bool newValue)
        {
            // Drawing blocks both press and release handling.
            if (_isDrawing)
            {
                return;
            }

            // A press with nothing touched does nothing. Scene objects are used only while the
            // laser tool is off.
            if (newValue)
            {
                //We can interact with assessment objects even if interactions are disabled from the state
                if (_currentTouched != null && _currentTouched.enabled)
                {
                    OnInteractableUse(_currentTouched);
                    _isUsing = true;
                }
                else if (_currentTouchedSceneObject != null && _playerToolState.LaserToolEnabled == false)
                {
                    OnSceneObjectUse(_currentTouchedSceneObject);
                    // _isUsing is set even when OnSceneObjectUse does nothing, so the matching
                    // release still runs cleanup.
                    _isUsing = true;
                }
            }

            if (!newValue)
            {
                if (_isUsing)
                {
                    UsingCleanup();
                    CleanupSelection();
                }
            }
        }

        /// <summary>
        /// Releases the model, then the edit grab, then the inspect grab; each is skipped when
        /// null.
        /// </summary>
        void UsingCleanup()
        {
            if (_currentModel != null)
            {
                OnInteractableUnuse(_currentModel);
            }

            if (_editGrabbedSceneObject != null)
            {
                OnEditReleaseObject(_editGrabbedSceneObject);
            }

            if (_interactGrabbedSceneObject != null)
            {
                OnInspectRelaseObject(_interactGrabbedSceneObject);
            }

            _isUsing = false;
        }

        void SetCurrentInteractTouched(VrInteractable interact)
        {
            // Leaving an interactable clears the title. A new interactable sets no title here.
            if (_currentTouched == interact)
            {
                return;
            }

            if (_currentTouched != null)
            {
                _titleText.text = "";
            }
            _currentTouched = interact;
        }

        /// <summary>
        /// Calling with the current view does nothing. Otherwise the old view is unhovered and its
        /// title cleared, and a new non-null view is hovered and titled.
        /// </summary>
        void SetCurrentSceneObjectTouched(SceneObjectView view)
        {
            if (_currentTouchedSceneObject == view)
            {
                return;
            }

            if (_currentTouchedSceneObject != null)
            {
                _titleText.text = string.Empty;
                _currentTouchedSceneObject.IsHovered = false;
            }
            _currentTouchedSceneObject = view;

            if (_currentTouchedSceneObject != null)
            {
                OnSceneObjectTouch(_currentTouchedSceneObject);
            }
        }

        void OnInteractableUse(VrInteractable interact)
        {
            _currentModel = interact;
            // The old parent is saved, then the model is reparented under the controller body so
            // it follows the controller until OnInteractableUnuse.
            _restoreInspectParentTransform = _currentModel.transform.parent;
            _currentModel.transform.parent = _controllerBodyTransform;

            _currentModel.Grab();
        }

        void OnInteractableUnuse(VrInteractable interact)
        {
            // Works on _currentModel whatever argument is passed. It restores the saved parent
            // before Release.
            if (_currentModel != null)
            {
                _currentModel.transform.parent = _restoreInspectParentTransform;
                _restoreInspectParentTransform = null;

                _currentModel.Release();
                _currentModel = null;
            }
        }

        void OnSceneObjectTouch(SceneObjectView view)
        {
            //If interactions are allowed, show the action label if we have one, else just the name
            if (_permissionsManager.CurrentPermissions.SceneObjectInteractionEnabled
                && view.ActionData != null
                && !string.IsNullOrEmpty(view.ActionData.Label))
            {
                _titleText.text = view.ActionData.Label;
            }
            else
            {
                _titleText.text = view.Name;
            }

            view.IsHovered = true;
        }

        /// <summary>
        /// Outside free mode, a use needs interaction permission and a ShowModelZoom action, and
        /// only then starts an inspect grab. In free mode the tool type picks the action.
        /// </summary>
        void OnSceneObjectUse(SceneObjectView view)
        {
            if (!_sceneManager.IsInteractable(view))
            {
                return;
            }

            if (!_freeModeActive)
            {
                //If we're not allowed to interact with scene objects, bail out
                if (!_permissionsManager.CurrentPermissions.SceneObjectInteractionEnabled)
                {
                    return;
                }

                if (view.ActionData != null && view.ActionData.ActionType.Value == ActionData.ActionTypes.ShowModelZoom)
                {
                    OnInspectGrabObject(view);
                }
            }
            else
            {
                switch (_freeModeType)
                {
                    case FreeModeType.Move:
                        {
                            // Move grabs only when the model state is already Transparent; other
                            // states do nothing.
                            if (_sceneManager.ModelState.Value == StateData.ModelStates.Transparent)
                            {
                                OnEditGrabObject(view);
                                _isUsing = true;
                            }
                            break;
                        }
                    case FreeModeType.Xray:
                    case FreeModeType.SolidColor:
                    case FreeModeType.Glow:
                    // These five types share one effect-toggle command, which receives only the
                    // object's id.
                    case FreeModeType.NoEffect:
                        {
                            _toggleEffectCommand.Fire(view.Id);
                            break;
                        }
                    case FreeModeType.Highlight:
                        {
                            _toggleHighlightCommand.Fire(view.Id);
                            break;
                        }
                    case FreeModeType.Visibility:
                        {
                            _toggleVisibilityCommand.Fire(view.Id);
                            // The selection is cleared so the object just toggled is no longer the
                            // hovered target.
                            CleanupSelection();
                            break;
                        }
                    default:
                        break;
                }
            }
        }

        void OnInspectGrabObject(SceneObjectView view)
        {
            // The move starts on the real object, and hover changes to selection. Placing the
            // dummy at the object's pose makes later Update calls move the object with the
            // controller.
            _sceneObjectTransformSyncManager.StartSceneObjectMove(view.Id);
            _interactGrabbedSceneObject = view;
            view.IsHovered = false;
            view.IsSelected = true;

            //Setup the dummy
            _dummy.position = _interactGrabbedSceneObject.Position;
            _dummy.rotation = _interactGrabbedSceneObject.Rotation;
        }

        void OnInspectRelaseObject(SceneObjectView view)
        {
            if (_interactGrabbedSceneObject != null)
            {
                // For example, a 0.02 shift along x over a 0.02 s frame gives a velocity of (1, 0,
                // 0).
                Vector3 throwVelocity = (_currentPosition - _previousPosition) / Time.deltaTime;

                _sceneObjectTransformSyncManager.EndSceneObjectMove(_interactGrabbedSceneObject.Id, _dummy.position, _dummy.rotation, throwVelocity);
                _interactGrabbedSceneObject = null;
                view.IsSelected = false;
            }
        }

        void OnEditGrabObject(SceneObjectView view)
        {
            // An online client that is not the presenter cannot edit-grab. The caller has already
            // set _isUsing, so the release still cleans up.
            if (_client.IsOnline && !_client.IsPresenter)
            {
                return;
            }

            // The model is forced to Transparent and synced at once, before the dummy move starts
            // from the object's pose.
            if (_sceneManager.ModelState.Value != StateData.ModelStates.Transparent)
            {
                _stateManager.ApplyChange(new StateData { ModelState = StateData.ModelStates.Transparent });
            }
            _sceneManager.SyncImmediate();

            _editGrabbedSceneObject = view;

            //Setup the dummy
            _dummy.position = _editGrabbedSceneObject.Position;
            _dummy.rotation = _editGrabbedSceneObject.Rotation;

            _sceneObjectTransformSyncManager.StartDummySceneObjectMove(_editGrabbedSceneObject.Id);
        }

        void OnEditReleaseObject(SceneObjectView view)
        {
            if (_editGrabbedSceneObject != null)
            {
                // Sends the dummy's final pose to end the dummy move, then forgets the grabbed
                // object.
                _sceneObjectTransformSyncManager.EndDummySceneObjectMove(_editGrabbedSceneObject.Id, _dummy.position, _dummy.rotation);
                _editGrabbedSceneObject = null;
            }
        }
    }
}
