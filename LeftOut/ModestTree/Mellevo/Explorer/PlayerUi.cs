/*
 * Builds and runs a player interface for browsing published slides and a tree of scene parts. It
 * wires view controls to slide commands, selection and display state. BuildUi is the entry point:
 * it creates a view inside the injected root panel, sets up where popup windows are hosted,
 * subscribes to the view's toggles, fills the slide list and parts tree, and then announces the
 * finished view through ViewInitialized. Slide navigation goes out as fired commands. Part
 * selection is written straight onto the scene manager's object views and then shown again as row
 * highlights. Most subscriptions are registered on this object, and Dispose destroys the root
 * panel and popup canvas before the base disposal runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ModestTree.DorriZa;
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Util;
using ModestTree.Util.Components;
using UniRx;
using ModestTree.Mellevo;
using Zenject;
using MouseButtons = Zenject.MouseButtons;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUi : DisposableCollectorBase
    {
        /// <summary>
        /// Emits the view at the end of each BuildUi call, after it has been populated, wired and
        /// given its menu controller.
        /// </summary>
        readonly Subject<PlayerUiView> _viewInitializedStream = new Subject<PlayerUiView>();

        readonly PlayerUiCommand.NextSlide _nextSlideCommand;
        readonly PlayerUiCommand.PrevSlide _prevSlideCommand;
        readonly PlayerUiCommand.MoveSlide _moveSlideCommand;
        readonly PlayerUiView.Factory _viewFactory;
        readonly PlayerUiMenuController.Factory _menuControllerFactory;
        readonly SceneManager _sceneManager;
        readonly StateManager _stateManager;
        readonly FreeModeSignal _freeModeSignal;
        readonly FocusSelectedHandler _focusSelectedHandler;
        readonly IMtCamera _camera;
        /// <summary>
        /// Injected as optional, so it may be null; BuildUi only hands it the view's viewport when
        /// it is present and the project is not in VR mode.
        /// </summary>
        readonly ExplorerPlayerViewport _playerViewport;
        readonly WindowManager _windowManager;
        readonly WindowStack _windowStack;

        readonly RectTransform _rootPanel;
        readonly MgCanvas _popupCanvas;

        /// <summary>
        /// Anchor row for shift-click range selection. Plain and control clicks set it, shift
        /// clicks leave it unchanged, and PopulateParts clears it whenever a tree row view is
        /// attached.
        /// </summary>
        MgTreeList.RowModel _lastSelected;
        /// <summary>
        /// Holds the latest value pushed by the free mode signal.
        /// </summary>
        bool _freePlayModeActive;

        /// <summary>
        /// Null until the first BuildUi; each later call replaces it together with _menuController.
        /// </summary>
        PlayerUiView _view;
        PlayerUiMenuController _menuController;

        public PlayerUi(
            PlayerUiCommand.NextSlide nextSlideCommand,
            PlayerUiCommand.PrevSlide prevSlideCommand,
            PlayerUiCommand.MoveSlide moveSlideCommand,
            PlayerUiView.Factory viewFactory,
            SceneManager sceneManager,
            StateManager stateManager,
            FreeModeSignal freeModeSignal,
            FocusSelectedHandler focusSelectedHandler,
            IMtCamera camera,
            [InjectOptional] ExplorerPlayerViewport playerViewport,
            PlayerUiMenuController.Factory menuControllerFactory,
            WindowManager windowManager,
            WindowStack windowStack,
            [Inject(Id = "RootPanel")]
            RectTransform rootPanel,
            [Inject(Id = "PopupCanvas")]
            MgCanvas popupCanvas)
        {
            _nextSlideCommand = nextSlideCommand;
            _prevSlideCommand = prevSlideCommand;
            _moveSlideCommand = moveSlideCommand;
            _viewFactory = viewFactory;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _freeModeSignal = freeModeSignal;
            _focusSelectedHandler = focusSelectedHandler;
            _camera = camera;
            _playerViewport = playerViewport;
            _menuControllerFactory = menuControllerFactory;
            _windowManager = windowManager;
            _windowStack = windowStack;
            _rootPanel = rootPanel;
            _popupCanvas = popupCanvas;
        }

        public override void Dispose()
        {
            // The null checks let disposal go ahead when either injected object is missing or
            // already destroyed, because Unity's overloaded equality treats destroyed objects as
            // null.
            if (_rootPanel != null)
                UnityEngine.Object.Destroy(_rootPanel.gameObject);

            if (_popupCanvas != null)
                UnityEngine.Object.Destroy(_popupCanvas.gameObject);

            base.Dispose();
        }

        public IObservableRx<PlayerUiView> ViewInitialized
        {
            get
            {
                return _viewInitializedStream;
            }
        }

        public PlayerUiView View
        {
            get
            {
                return _view;
            }
        }

        /// <summary>
        /// May be called more than once: a previous view's menu controller is disposed and its root
        /// destroyed first, then a fresh view is built. The order below matters because every later
        /// step reads _view, the menu controller is created only after the view is fully wired, and
        /// ViewInitialized fires last so listeners receive a complete view.
        /// </summary>
        public void BuildUi(PublishData publishData)
        {
            if (_view != null)
            {
                _menuController.Dispose();
                UnityEngine.Object.Destroy(_view.Root.gameObject);
            }

            _view = _viewFactory.Create();
            // The view must be populated into the root panel before any step below touches its
            // controls.
            _view.PopulateView(_rootPanel.gameObject);

            SetupPopupWindows();

            ViewSubscriptions();
            InitSlides(publishData);
            InitParts();

            InitLeftContentList();

            _stateManager.ActiveStateChangedStream
                .Subscribe(OnStateChanged).AddTo(this);

            // Only a non-VR project with a player viewport binds the view's viewport to the
            // camera; in VR, or with no viewport injected, the menu window panel and viewport are
            // disabled instead.
            if (!ProductSceneSettings.GetSceneSettings().Project.IsVrSelected && _playerViewport != null)
            {
                _view.Viewport.ViewportCamera = _camera.UnityCamera;
                _playerViewport.Viewport = _view.Viewport;
            }
            else
            {
                _view.MenuWindowParentPanel.enabled = false;
                _view.Viewport.enabled = false;
            }

            _menuController = _menuControllerFactory.Create(_view).AddTo(this);

            _view.HidePreviewWindows();

            _viewInitializedStream.OnNext(_view);

            _freeModeSignal.AsObservable
                .Subscribe(FreeModeChanged)
                .AddTo(this);

            // Each change of the free-play root rebuilds the parts tree through
            // OnFreePlayRootViewChanged.
            _sceneManager.FreePlayRootView
                .Subscribe(_ => OnFreePlayRootViewChanged())
                .AddTo(this);
        }

        /// <summary>
        /// Chooses where popup windows live. In the editor only the canvas name is set. In VR the
        /// root panel hosts windows. Otherwise the popup canvas hosts them and is scaled against a
        /// reduced reference resolution.
        /// </summary>
        void SetupPopupWindows()
        {
            _popupCanvas.name = "PlayerUi Popup Canvas";

            if (ProductSceneSettings.GetSceneSettings().IsEditor)
                return;

            _windowManager.RootWindow = _windowStack;

            if (ProductSceneSettings.GetSceneSettings().Project.IsVrSelected)
            {
                _windowManager.Container = _rootPanel;
                return;
            }

            _popupCanvas.SetSortingOrder(1);
            _windowManager.Container = _popupCanvas.RectTransform;
            // Dividing 1920 by 1080 by 2.5 gives a reference resolution of 768 by 432, a fifth of
            // the usual width of 1920 over 2.5, which the scaler below uses in screen-size mode.
            var virtualWidth = 2.5f;
            var referenceResolution = new Vector2(1920, 1080) / virtualWidth;
            // Requires the container to carry an MgCanvasScaler; GetComponent returns null
            // otherwise and the next line would throw.
            var canvasScaler = _windowManager.Container.GetComponent<MgCanvasScaler>();
            canvasScaler.uiScaleMode = MgCanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasScaler.referenceResolution = referenceResolution;
        }

        /// <summary>
        /// Links each view toggle's stream to a handler that restyles its label and icons. It
        /// routes the next and previous buttons to the slide commands and subscribes OnKeyPress to
        /// the root's key presses, marking the root focusable.
        /// </summary>
        void ViewSubscriptions()
        {
            _view.CollapsedAnimationPlayStateToggle.ValueChangeStream.Subscribe(
                OnAnimationPlayStateChanged).AddTo(this);

            _view.CollapsedSlideContentVisibilityToggle.ValueChangeStream.Subscribe(
                OnslideContentToggleChanged).AddTo(this);

            _view.VisibilityToggle.ValueChangeStream.Subscribe(
                OnVisibilityToggleChanged).AddTo(this);

            _view.HighlightToggle.ValueChangeStream.Subscribe(
                OnHighlightToggleChanged).AddTo(this);

            _view.CollapsedArSurfaceEnableToggle.ValueChangeStream.Subscribe(
                OnCollapsedArSurfaceEnableToggleChanged).AddTo(this);

            _view.CollapsedArSurfaceAnchorToggle.ValueChangeStream.Subscribe(
                OnCollapsedArSurfaceAnchorToggleChanged).AddTo(this);

            _view.CollapsedArImageEnableToggle.ValueChangeStream.Subscribe(
                OnCollapsedArImageEnableToggleChanged).AddTo(this);

            _view.CollapsedArImageAnchorToggle.ValueChangeStream.Subscribe(
                OnCollapsedArImageAnchorToggleChanged).AddTo(this);

            _view.ArSurfaceTrackingAnchorToggle.ValueChangeStream.Subscribe(
                OnArSurfaceTrackingAnchorToggleChanged).AddTo(this);

            _view.ArImageTrackingAnchorToggle.ValueChangeStream.Subscribe(
                OnArImageTrackingAnchorToggleChanged).AddTo(this);

            _view.ScreenshotButtonEnabled.Subscribe(
                OnScreenshotButtonEnableChanged).AddTo(this);

            _view.ScreenshotIncludeUi.Subscribe(
                OnScreenshotIncludeUiChanged).AddTo(this);

            SubscribeSignal(_view.NextButton, _nextSlideCommand);
            SubscribeSignal(_view.PrevButton, _prevSlideCommand);

            _view.Root.KeyPressStream.Subscribe(OnKeyPress).AddTo(this);
            _view.Root.IsFocusable = true;
        }

        /// <summary>
        /// While running, the play icon and the "Play" label show; while paused, the pause icon and
        /// the "Pause" label. The label colour is reset to the default on every change.
        /// </summary>
        void OnAnimationPlayStateChanged(bool isPaused)
        {
            _view.CollapsedAnimationPlayStateLabel.color = _view.DefaultTextColor;

            _view.CollapsedAnimationPlayStatePlayIcon.gameObject.SetActive(!isPaused);
            _view.CollapsedAnimationPlayStatePauseIcon.gameObject.SetActive(isPaused);

            if (!isPaused)
            {
                _view.CollapsedAnimationPlayStateLabel.text = "Play";
            }
            else
            {
                _view.CollapsedAnimationPlayStateLabel.text = "Pause";
            }
        }

        /// <summary>
        /// When on, the hide icon is active; when off, the show icon is active.
        /// </summary>
        void OnslideContentToggleChanged(bool isOn)
        {
            _view.CollapsedSlideContentVisibilityToggleHideIcon.gameObject.SetActive(isOn);
            _view.CollapsedSlideContentVisibilityToggleShowIcon.gameObject.SetActive(!isOn);
        }

        /// <summary>
        /// Tints the label with the highlighted colour when on and with the default colour when
        /// off; the highlight handler below follows the same rule.
        /// </summary>
        void OnVisibilityToggleChanged(bool isVisible)
        {
            if (isVisible)
            {
                _view.VisibilityLabel.color = _view.HighlightedTextColor;
            }
            else
            {
                _view.VisibilityLabel.color = _view.DefaultTextColor;
            }
        }

        void OnHighlightToggleChanged(bool isHighlighted)
        {
            if (isHighlighted)
            {
                _view.HighlightLabel.color = _view.HighlightedTextColor;
            }
            else
            {
                _view.HighlightLabel.color = _view.DefaultTextColor;
            }
        }

        /// <summary>
        /// The label always reads "Anchor"; only the icons swap, with the remove icon active while
        /// anchored and the set icon otherwise.
        /// </summary>
        void OnArSurfaceTrackingAnchorToggleChanged(bool isAnchored)
        {
            _view.ArSurfaceTrackingAnchorToggleLabel.text = "Anchor";
            _view.ArSurfaceTrackingAnchorToggleRemoveIcon.gameObject.SetActive(isAnchored);
            _view.ArSurfaceTrackingAnchorToggleSetIcon.gameObject.SetActive(!isAnchored);
        }

        void OnArImageTrackingAnchorToggleChanged(bool isAnchored)
        {
            _view.ArImageTrackingAnchorToggleLabel.text = "Anchor";
            _view.ArImageTrackingAnchorToggleRemoveIcon.gameObject.SetActive(isAnchored);
            _view.ArImageTrackingAnchorToggleSetIcon.gameObject.SetActive(!isAnchored);
        }

        /// <summary>
        /// The label text is fixed; only its colour tracks the enabled state.
        /// </summary>
        void OnCollapsedArSurfaceEnableToggleChanged(bool arEnabled)
        {
            _view.CollapsedArSurfaceEnableToggleLabel.text = "Enable";

            if (arEnabled)
                _view.CollapsedArSurfaceEnableToggleLabel.color = _view.HighlightedTextColor;
            else
                _view.CollapsedArSurfaceEnableToggleLabel.color = _view.DefaultTextColor;
        }

        /// <summary>
        /// Anchored reads "Remove" with the remove icon, unanchored reads "Set" with the add icon,
        /// so exactly one icon is active at a time.
        /// </summary>
        void OnCollapsedArSurfaceAnchorToggleChanged(bool isAnchored)
        {
            if (isAnchored)
            {
                _view.CollapsedArSurfaceAnchorToggleLabel.text = "Remove";
                _view.CollapsedArSurfaceAnchorToggleRemoveIcon.gameObject.SetActive(true);
                _view.CollapsedArSurfaceAnchorToggleAddIcon.gameObject.SetActive(false);
            }
            else
            {
                _view.CollapsedArSurfaceAnchorToggleLabel.text = "Set";
                _view.CollapsedArSurfaceAnchorToggleRemoveIcon.gameObject.SetActive(false);
                _view.CollapsedArSurfaceAnchorToggleAddIcon.gameObject.SetActive(true);
            }
        }

        void OnCollapsedArImageEnableToggleChanged(bool arEnabled)
        {
            _view.CollapsedArImageEnableToggleLabel.text = "Enable";

            if (arEnabled)
                _view.CollapsedArImageEnableToggleLabel.color = _view.HighlightedTextColor;
            else
                _view.CollapsedArImageEnableToggleLabel.color = _view.DefaultTextColor;
        }

        void OnCollapsedArImageAnchorToggleChanged(bool isAnchored)
        {
            if (isAnchored)
            {
                _view.CollapsedArImageAnchorToggleLabel.text = "Remove";
                _view.CollapsedArImageAnchorToggleRemoveIcon.gameObject.SetActive(true);
                _view.CollapsedArImageAnchorToggleAddIcon.gameObject.SetActive(false);
            }
            else
            {
                _view.CollapsedArImageAnchorToggleLabel.text = "Set";
                _view.CollapsedArImageAnchorToggleRemoveIcon.gameObject.SetActive(false);
                _view.CollapsedArImageAnchorToggleAddIcon.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Keeps the screenshot button, the expanded toggle and the collapsed toggle in step with
        /// one stream value, so both toggles show the same state.
        /// </summary>
        void OnScreenshotButtonEnableChanged(bool enableButton)
        {
            _view.ScreenshotButton.gameObject.SetActive(enableButton);
            _view.CollapsedScreenshotEnableButtonLabel.text = "Enable";
            _view.ScreenshotImageEnabledButtonToggle.isOn = enableButton;
            _view.CollapsedScreenshotEnableButtonToggle.isOn = enableButton;

            if (enableButton)
                _view.CollapsedScreenshotEnableButtonLabel.color = _view.HighlightedTextColor;
            else
                _view.CollapsedScreenshotEnableButtonLabel.color = _view.DefaultTextColor;
        }

        /// <summary>
        /// Copies the include-UI value into both the expanded and the collapsed toggle.
        /// </summary>
        void OnScreenshotIncludeUiChanged(bool includeUi)
        {
            _view.ScreenshotImageIncludeUiToggle.isOn = includeUi;
            _view.CollapsedScreenshotIncludeUiToggle.isOn = includeUi;
        }

        void FreeModeChanged(bool active)
        {
            _freePlayModeActive = active;
        }

        /// <summary>
        /// Null controls are skipped, so a view without a given button simply gets no binding for
        /// it. The subscription is added to the control rather than to this object.
        /// </summary>
        void SubscribeSignal<T>(T mgMonoControl, ISignal command)
            where T : MgMonoControl
        {
            if (mgMonoControl != null)
                mgMonoControl.MouseClickStream.Subscribe(args => OnButtonClick(command, args))
                    .AddTo(mgMonoControl);
        }

        /// <summary>
        /// The click is marked used even when no command is given, so later handlers that check
        /// IsUsed ignore it.
        /// </summary>
        void OnButtonClick(ISignal command, MgMouseClickArgs args)
        {
            if (command != null)
            {
                command.Fire();
            }

            args.Use();
        }

        /// <summary>
        /// Presses that are already used are ignored. Right arrow fires the next-slide command,
        /// left arrow the previous-slide command, and F focuses the selection; each marks the press
        /// used.
        /// </summary>
        void OnKeyPress(MgKeyPressArgs args)
        {
            if (args.IsUsed)
                return;

            if (args.KeyCode == KeyCode.RightArrow)
            {
                _nextSlideCommand.Fire();
                args.Use();
            }

            if (args.KeyCode == KeyCode.LeftArrow)
            {
                _prevSlideCommand.Fire();
                args.Use();
            }

            if (args.KeyCode == KeyCode.F)
            {
                _focusSelectedHandler.FocusSelected();
                args.Use();
            }
        }

        /// <summary>
        /// Adds one row per published state, in the order of publishData.States. Each row's
        /// visibility comes from ShouldListStateRecursivly, and navigation button visibility is
        /// refreshed once all rows exist.
        /// </summary>
        void InitSlides(PublishData publishData)
        {
            _view.SlideList.ClearRows();

            foreach (var state in publishData.States)
            {
                var row = _view.SlideList.AddRow(state);

                row.MouseClickStream.Subscribe(args => OnSlideRowClick(state, args))
                    .AddTo(this);

                row.IsVisible = ShouldListStateRecursivly(state);
            }

            RefreshCurrentSlideControls();
        }

        /// <summary>
        /// An explicit IsListable value wins. Otherwise the nearest ancestor with a value decides,
        /// and a chain with no value at all is listed. For example, a child with no value under a
        /// parent set to false is hidden, while a top-level state with no value is shown.
        /// </summary>
        bool ShouldListStateRecursivly(StateData stateData)
        {
            if (stateData.IsListable != null)
                return (bool) stateData.IsListable;

            if (stateData.ParentStateData == null)
                return true;

            return ShouldListStateRecursivly(stateData.ParentStateData);
        }

        void RefreshCurrentSlideControls()
        {
            // Counts only rows that are both enabled and visible. With two states where one is
            // unlisted, the count is 1 and both buttons are hidden.
            var isMoreThanOneSlide = _view.SlideList.Rows.Where(row => row.IsEnabled && row.IsVisible).Count() > 1;
            _view.NextButton.gameObject.SetActive(isMoreThanOneSlide);
            _view.PrevButton.gameObject.SetActive(isMoreThanOneSlide);
        }

        /// <summary>
        /// Ignores clicks already claimed elsewhere; the click is marked used before the move
        /// command fires with the row's state.
        /// </summary>
        void OnSlideRowClick(StateData state, MgMouseClickArgs args)
        {
            if (!args.IsUsed)
            {
                args.Use();
                _moveSlideCommand.Fire(state);
            }
        }

        void InitLeftContentList()
        {
            _view.LeftContentList.ViewAttachedStream.Subscribe(
                CreateListString).AddTo(this);
        }

        /// <summary>
        /// A row whose MainTag is not a string gets a null label text.
        /// </summary>
        void CreateListString(MgList.RowModel model)
        {
            var dataString = model.MainTag as string;
            var controller = UiListStandardController.GetRow(model);
            controller.View.Label.text = dataString;
        }

        /// <summary>
        /// Tree rows are set up lazily as their views attach, and any change to the filter field
        /// runs FilterParts again.
        /// </summary>
        void InitParts()
        {
            _view.LeftContentTreeView.ViewAttachedStream.Subscribe(
                PopulateParts).AddTo(this);

            _view.LeftContentTreeFilter.ValueChangeStream.Subscribe(
                _ => FilterParts()).AddTo(this);

            // This is written to the field's displayed text component, not to the text that
            // FilterParts reads.
            _view.LeftContentTreeFilter.textComponent.text = "Filter...";
        }

        /// <summary>
        /// Clears the tree and rebuilds it from the current free-play root.
        /// </summary>
        void OnFreePlayRootViewChanged()
        {
            _view.LeftContentTreeView.ClearRows();
            UpdateFromTransformHierarchy(_sceneManager.FreePlayRootView.Value, _view.LeftContentTreeView.RootRow);
        }

        /// <summary>
        /// Works depth-first: adds a row for the view, recurses into its children in order, then
        /// collapses the row, so a rebuilt tree starts fully collapsed. Each row also gets a click
        /// subscription that selects only that object.
        /// </summary>
        MgTreeList.RowModel UpdateFromTransformHierarchy(
            SceneObjectView currentView,
            MgTreeList.RowModel parentRow)
        {
            var currentRow = parentRow.AddRow(currentView);

            currentRow.MouseClickStream.Subscribe(
                args => OnPartRowClick(currentView, args))
                .AddTo(this);

            for (int i = 0; i < currentView.Children.Count; i++)
            {
                UpdateFromTransformHierarchy(
                    currentView.Children[i], currentRow);
            }

            currentRow.IsExpanded = false;
            return currentRow;
        }

        /// <summary>
        /// Runs each time a row view attaches. It labels the row with the object's name, binds
        /// click and double click to the row's own ViewSubs, and highlights the row if the object
        /// is selected; rows without a SceneObjectView tag get no highlight. Clearing the anchor
        /// means a shift-click after rows reattach acts as a plain click.
        /// </summary>
        void PopulateParts(MgTreeList.RowModel model)
        {
            var target = model.MainTag as SceneObjectView;
            _lastSelected = null;

            if (target != null)
            {
                var treeListStandardRowController = UiTreeListStandardRowController.Get(model);
                treeListStandardRowController.View.Label.text = target.Name;

                treeListStandardRowController.View.Button.MouseClickStream.Subscribe(
                    args => PartClicked(model, args))
                    .AddTo(treeListStandardRowController.ViewSubs);

                treeListStandardRowController.View.Button.MouseDoubleClickStream.Subscribe(
                    args => PartDoubleClicked(model, args))
                    .AddTo(treeListStandardRowController.ViewSubs);

                _view.SetHighlightForTreeRow(model, target.IsSelected);
            }
            else
            {
                _view.SetHighlightForTreeRow(model, false);
            }
        }

        /// <summary>
        /// Handles left clicks only, after marking the click used. Without control, every scene
        /// object is deselected first. Control toggles one row, shift selects a range from the
        /// anchor, and alt extends a plain or toggled selection to the row's descendants.
        /// </summary>
        void PartClicked(MgTreeList.RowModel model, MgMouseClickArgs args)
        {
            if (args.IsUsed)
                return;

            args.Use();
            if (args.Button == MouseButtons.Left)
            {
                if (!args.IsControlDown)
                {
                    foreach (var item in _sceneManager.SceneObjectViews)
                    {
                        item.IsSelected = false;
                    }
                }

                // Shift with an anchor selects every row between the anchor and the clicked row,
                // inclusive and in tree order, and leaves the anchor where it was.
                if (args.IsShiftDown && _lastSelected != null)
                {
                    var objects = model.TreeList.RootRow.GetAllDescendantsAndSelf();

                    if (objects.Contains(_lastSelected) && objects.Contains(model))
                    {
                        // Selecting starts at whichever endpoint comes first and the loop stops
                        // once both have been passed, so direction does not matter. For rows A, B,
                        // C, D with anchor D and a click on B: B sets isEnd and is selected, C is
                        // selected, and D sets isStart, is selected and ends the loop.
                        var isStart = false;
                        var isEnd = false;
                        foreach (var item in objects)
                        {
                            if (item == _lastSelected)
                                isStart = true;
                            if (item == model)
                                isEnd = true;

                            if (isStart || isEnd)
                            {
                                SetSelectObject(item, true, false);
                            }

                            if (isStart && isEnd)
                                break;
                        }
                    }
                }
                else if (args.IsControlDown)
                {
                    _lastSelected = model;
                    ToggleSelectObject(model, args.IsAltDown);
                }
                else
                {
                    _lastSelected = model;
                    SetSelectObject(model, true, args.IsAltDown);
                }

                // Row highlights are refreshed after any left-click change.
                _view.RefreshPartListHighlights();
            }
        }

        /// <summary>
        /// A left double click focuses the current selection; the click is marked used whatever the
        /// button.
        /// </summary>
        void PartDoubleClicked(MgTreeList.RowModel model, MgMouseClickArgs args)
        {
            if (args.IsUsed)
                return;

            args.Use();
            if (args.Button == MouseButtons.Left)
            {
                _focusSelectedHandler.FocusSelected();
            }
        }

        /// <summary>
        /// Flips the selection of the row's own object and applies that value, to descendants too
        /// when asked, so a mixed subtree ends up uniform.
        /// </summary>
        void ToggleSelectObject(MgTreeList.RowModel rowModel, bool includeChildren)
        {
            var isSelected = !rowModel.MainTag.As<SceneObjectView>().IsSelected;
            SetSelectObject(rowModel, isSelected, includeChildren);
        }

        /// <summary>
        /// With includeChildren, the row's object and every descendant row's object are set through
        /// a pooled list. The list goes back to the pool afterwards and must not be kept.
        /// </summary>
        void SetSelectObject(MgTreeList.RowModel rowModel, bool select, bool includeChildren)
        {
            if (includeChildren)
            {
                var childrenObjects = ListPool<SceneObjectView>.Instance.Spawn();
                GetHierarchyObjectsRecursivly(rowModel, childrenObjects);

                foreach (var item in childrenObjects)
                {
                    item.IsSelected = select;
                }

                ListPool<SceneObjectView>.Instance.Despawn(childrenObjects);
            }
            else
                rowModel.MainTag.As<SceneObjectView>().IsSelected = select;
        }

        /// <summary>
        /// Pre-order walk that adds the row's object before the objects of its descendants.
        /// </summary>
        void GetHierarchyObjectsRecursivly(MgTreeList.RowModel rowModel, List<SceneObjectView> childObjects)
        {
            childObjects.Add(rowModel.MainTag.As<SceneObjectView>());
            foreach (var item in rowModel.Children)
            {
                GetHierarchyObjectsRecursivly(item, childObjects);
            }
        }

        /// <summary>
        /// An empty filter makes every row visible without changing expansion. Otherwise two passes
        /// run: the first shows only rows whose object name contains the filter, ignoring case, and
        /// the second reveals and expands every ancestor of a shown row. Rows without a
        /// SceneObjectView tag keep their earlier visibility.
        /// </summary>
        void FilterParts()
        {
            var filter = _view.LeftContentTreeFilter.text;

            if (string.IsNullOrEmpty(filter))
            {
                foreach (var row in _view.LeftContentTreeView.Rows)
                {
                    row.IsVisible = true;
                }
            }
            else
            {
                foreach (var row in _view.LeftContentTreeView.Rows)
                {
                    var target = row.MainTag as SceneObjectView;

                    if (target != null)
                    {
                        row.IsVisible = target.Name.CaseInsensitiveContains(filter);
                    }
                }

                foreach (var row in _view.LeftContentTreeView.Rows)
                {
                    if (row.IsVisible)
                    {
                        // For a filter "bolt" with a Bolt row under a Wheel row, the first pass
                        // hides Wheel and shows Bolt, and this call then shows and expands Wheel.
                        SetParentsVisibleAndExpanded(row);
                    }
                }
            }
        }

        /// <summary>
        /// Walks up to the top row, setting every ancestor visible and expanded.
        /// </summary>
        void SetParentsVisibleAndExpanded(MgTreeList.RowModel row)
        {
            if (row.Parent == null)
                return;

            row.Parent.IsVisible = true;
            row.Parent.IsExpanded = true;
            SetParentsVisibleAndExpanded(row.Parent);
        }

        /// <summary>
        /// Clears every scene object's selection before selecting the clicked one, then marks the
        /// click used.
        /// </summary>
        void OnPartRowClick(SceneObjectView view, MgMouseClickArgs args)
        {
            foreach (var item in _sceneManager.SceneObjectViews)
            {
                item.IsSelected = false;
            }

            view.IsSelected = true;
            args.Use();
        }

        /// <summary>
        /// Reads the active state's flattened data and falls back to "Untitled State" and "No
        /// Description" when the name or description is null or empty; the title goes to both the
        /// slide title and the slide panel.
        /// </summary>
        void OnStateChanged()
        {
            var flatState = _stateManager.FlattenedStateData;
            var title = string.IsNullOrEmpty(flatState.Name) ? "Untitled State" : flatState.Name;
            var description = string.IsNullOrEmpty(flatState.Description) ? "No Description" : flatState.Description;

            _view.SlideTitle.text = title;

            _view.SetSlidePanelDetails(title, description);
        }

        /// <summary>
        /// Zenject placeholder factory; instances come from the container with the bindings the
        /// constructor asks for.
        /// </summary>
        public class Factory : PlaceholderFactory<PlayerUi>
        {
        }
    }
}
