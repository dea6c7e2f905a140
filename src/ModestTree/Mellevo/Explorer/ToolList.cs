/*
 * Builds and drives a tool picker panel. The panel holds one row per tool handler, keeps a
 * "current tool", and shows an options list and a slider for that tool. Initialize spawns the view
 * and subscribes to buttons, signals and state streams; Reinitialize fills the list and selects
 * the default tool; Dispose undoes both, so it must follow Initialize. Whenever presenter,
 * connection, AR or UI-visibility state changes, RefreshToolModels recomputes which rows are
 * visible and usable, resizes the panel and falls back to the default tool if the current one no
 * longer qualifies. Setting _currentTool is the single path into CurrentToolChanged, which
 * deselects, signals and rebuilds the options list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine.UI;
using UniRx;
using UnityEngine.Assertions;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    public partial class ToolList : DisposableCollectorBase
    {
        /// <summary>
        /// Each handler below is added to _toolList by Reinitialize in a fixed order, which becomes
        /// the row order and the order that next/previous selection cycles through.
        /// </summary>
        readonly GroupTeleportToolHandler _groupTeleportToolHandler;
        readonly LaserPointerToolHandler _laserPointerToolHandler;
        readonly ClearEffectToolHandler _clearEffectToolHandler;
        readonly StateActionToolHandler _stateActionToolHandler;
        readonly ScreenshotToolHandler _screenshotToolHandler;
        readonly VisibilityToolHandler _visibilityToolHandler;
        readonly HighlightToolHandler _highlightToolHandler;
        readonly InteractToolHandler _interactToolHandler;
        readonly IFreeGrabToolHandler _freeGrabToolHandler;
        readonly BeaconToolHandler _beaconToolHandler;
        readonly ColorToolHandler _colorToolHandler;
        readonly DrawToolHandler _drawToolHandler;
        readonly XRayToolHandler _xRayToolHandler;
        readonly GlowToolHandler _glowToolHandler;
        readonly PlayerUiVisibilityController _playerUiVisibilityController;
        readonly ExplorerSceneController _sceneController;
        readonly PermissionsManager _permissionsManager;
        readonly CurrentToolSignal _currentToolSignal;
        readonly ProductSceneSettings _sceneSettings;
        readonly ExplorerClient _explorerClient;
        readonly AsyncProcessor _asyncProcessor;
        readonly StateManager _stateManager;
        readonly IUiFactory _uiFactory;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Parent the view is spawned under in Initialize; together with _isPortraitUi it is the
        /// runtime argument pair passed through Factory.
        /// </summary>
        readonly Transform _parent;
        /// <summary>
        /// Chooses the layout in RefreshToolModels: left-anchored rows 140 units apart when true,
        /// right-anchored rows 90 units apart when false.
        /// </summary>
        readonly bool _isPortraitUi;

        /// <summary>
        /// These three flags are only ever read together with _toolsEnabled in RefreshUi, so a
        /// child panel shows only while every flag above it is also set.
        /// </summary>
        bool _toolListEnabled;
        bool _toolListOptionsEnabled;
        bool _toolListSliderEnabled;

        ToolListView _view;
        /// <summary>
        /// Stays null until the presenter stream first emits, so OnChangedPresenter treats that
        /// first value as a change and refreshes.
        /// </summary>
        bool? _isPresenter;
        public bool ToolListIsOpen   => _toolsEnabled && _toolListEnabled;
        public bool ToolSliderIsOpen => _toolsEnabled && _toolListEnabled && _toolListSliderEnabled;

        /// <summary>
        /// Both subjects fire at the end of every RefreshToolModels pass, after the panels have
        /// been resized, so listeners can re-read geometry such as WorldCorners.
        /// </summary>
        public Subject ToolListPanelResizedStream = new Subject();
        public Subject ToolOptionsListPanelResizedStream = new Subject();

        public IMgSlider OptionsSlider => _view.ToolOptionsSlider;

        public Vector3[] WorldCorners
        {
            get
            {
                // GetWorldCorners fills exactly four entries, and a fresh array is returned on
                // each call so callers can keep it.
                Vector3[] corners = new Vector3[4];
                _view.Root.RectTransform.GetWorldCorners(corners);
                return corners;
            }
        }

        /// <summary>
        /// Null until the first successful SelectTool; every assignment runs CurrentToolChanged
        /// through the subscription made in Initialize.
        /// </summary>
        readonly ReactiveProperty<ITool> _currentTool = new ReactiveProperty<ITool>();
        
        public IReactiveProperty<ITool> CurrentTool => _currentTool;

        /// <summary>
        /// Holds the slider callbacks added by ShowLineSlider; HideLineSlider flushes them, and it
        /// runs on every tool change.
        /// </summary>
        readonly DisposeGroup _toolSliderSubscriptions = new DisposeGroup();
        /// <summary>
        /// Holds subscriptions that belong to the current tool only; flushed on each tool change
        /// and in Dispose.
        /// </summary>
        readonly DisposeGroup _currentToolDisposables = new DisposeGroup();

        //start true because view is initial tool cards
        bool _toolsEnabled = true;

        /// <summary>
        /// Empty until Reinitialize, so the selection helpers find nothing before then.
        /// </summary>
        List<ITool> _toolList = new List<ITool>();

        public List<ITool> Tools => _toolList;
        public ToolListView View => _view;

        /// <summary>
        /// Only stores dependencies; the view is not created until the injected Initialize runs.
        /// </summary>
        [Inject]
        public ToolList(
                    GroupTeleportToolHandler groupTeleportToolHandler,
                    LaserPointerToolHandler laserPointerToolHandler,
                    ClearEffectToolHandler clearEffectToolHandler,
                    StateActionToolHandler stateActionToolHandler,
                    ScreenshotToolHandler screenshotToolHandler,
                    VisibilityToolHandler visibilityToolHandler,
                    HighlightToolHandler highlightToolHandler,
                    IFreeGrabToolHandler freeGrabToolHandler,
                    InteractToolHandler interactToolHandler,
                    BeaconToolHandler beaconToolHandler,
                    ColorToolHandler colorToolHandler,
                    DrawToolHandler drawToolHandler,
                    XRayToolHandler xRayToolHandler,
                    GlowToolHandler glowToolHandler,
                    PlayerUiVisibilityController playerUiVisibilityController,
                    ExplorerSceneController sceneController,
                    PermissionsManager permissionsManager,
                    CurrentToolSignal currentToolSignal,
                    ProductSceneSettings sceneSettings,
                    ExplorerClient explorerClient,
                    AsyncProcessor asyncProcessor,
                    StateManager stateManager,
                    [Inject(Id = "ToolListFactory")] IUiFactory uiFactory,
                    SignalBus signalBus,
                    Transform parent,
                    bool isPortraitUi
            )
        {
            _groupTeleportToolHandler = groupTeleportToolHandler;
            _laserPointerToolHandler = laserPointerToolHandler;
            _clearEffectToolHandler = clearEffectToolHandler;
            _stateActionToolHandler = stateActionToolHandler;
            _screenshotToolHandler = screenshotToolHandler;
            _visibilityToolHandler = visibilityToolHandler;
            _highlightToolHandler = highlightToolHandler;
            _interactToolHandler = interactToolHandler;
            _freeGrabToolHandler = freeGrabToolHandler;
            _beaconToolHandler = beaconToolHandler;
            _colorToolHandler = colorToolHandler;
            _drawToolHandler = drawToolHandler;
            _xRayToolHandler = xRayToolHandler;
            _glowToolHandler = glowToolHandler;
            _playerUiVisibilityController = playerUiVisibilityController;
            _sceneController = sceneController;
            _permissionsManager = permissionsManager;
            _currentToolSignal = currentToolSignal;
            _sceneSettings = sceneSettings;
            _explorerClient = explorerClient;
            _asyncProcessor = asyncProcessor;
            _stateManager = stateManager;
            _uiFactory = uiFactory;
            _signalBus = signalBus;
            _parent = parent;
            _isPortraitUi = isPortraitUi;
        }

        /// <summary>
        /// The Transform and bool arguments become _parent and _isPortraitUi.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, bool, ToolList>
        {
        }

        /// <summary>
        /// Filled by the registry's CreateView by tag name; tags marked IsOptional can stay null,
        /// which is why the optional members are accessed with ?. or null checks.
        /// </summary>
        public class ToolListView
        {
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("ToolList")]
            public IMgList ToolList { get; private set; }

            [UiTag("ToolDetailOptionList")]
            public IMgList ToolOptionList { get; private set; }

            [UiTag("CurrentTool", IsOptional = true)]
            public IMgControl CurrentToolPanel { get; private set; }

            [UiTag("CurrentToolButton", IsOptional = true)]
            public IMgButton CurrentToolButton { get; private set; }
            
            [UiTag("NextTool", IsOptional = true)]
            public IMgButton NextButton { get; private set; }
            
            [UiTag("PreviousTool", IsOptional = true)]
            public IMgButton PrevButton { get; private set; }
            
            [UiTag("CurrentToolIcon", IsOptional = true)]
            public IMgImage CurrentToolIcon { get; private set; }

            [UiTag("ToolDetailsSlider")]
            public IMgControl ToolOptionsSliderPanel { get; private set; }

            [UiTag("Slider")]
            public IMgSlider ToolOptionsSlider { get; private set; }
        }

        /// <summary>
        /// Model stored as each row's main tag. Selection and interactability are reactive so that
        /// values set before a row view exists are pushed to it when HookupView subscribes, since a
        /// ReactiveProperty emits its current value on subscribe. IsVisible is a plain bool that
        /// ToolList copies to the row itself.
        /// </summary>
        public class ToolModel : DisposableCollectorBase
        {
            private readonly ITool _toolData;

            private IMgListRowModel _rowModel;

            //  Using ReactiveProperties to prevent null ref exceptions
            private readonly ReactiveProperty<bool> _isInteractable = new ReactiveProperty<bool>();

            private readonly ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>();

            private bool _isVisible = false;

            private View _view;

            public ToolModel(ITool toolData) : base()
            {
                _toolData = toolData;
            }

            public ITool ToolData
            {
                get { return _toolData; }
            }

            public bool IsSelected
            {
                get => _isSelected.Value;
                set => _isSelected.Value = value;
            }

            public bool IsVisible
            {
                get => _isVisible;
                set => _isVisible = value;
            }

            public bool IsInteractable
            {
                get => _isInteractable.Value;
                set => _isInteractable.Value = value;
            }

            /// <summary>
            /// Runs each time the row's view attaches. The subscriptions go into the row's
            /// ViewDisposables rather than this model, so they are tied to that view attachment.
            /// ScrollSpeed is set to the row height, so one scroll step moves one row.
            /// </summary>
            public void HookupView(IMgList list, IMgListRowModel rowModel)
            {
                _view = rowModel.View.Registry.CreateView<View>();
                _rowModel = rowModel;
                list.ScrollSpeed = _rowModel.Layout.height;
                _view.Icon.Sprite = ToolData.Icon;
                _view.Text?.SetTextWithEllipsis(ToolData.ToolName);
                _isInteractable.Subscribe(UpdateInteractableState)
                    .AddTo(rowModel.ViewDisposables);
                _isSelected.Subscribe(UpdateSelectedState)
                    .AddTo(rowModel.ViewDisposables);
            }

            /// <summary>
            /// Guard for updates that arrive before HookupView has created a view.
            /// </summary>
            private void UpdateSelectedState(bool isSelected)
            {
                if (_view == null)
                {
                    return;
                }

                _view.Highlight.gameObject.SetActive(isSelected);
            }

            private void UpdateInteractableState(bool isInteractable)
            {
                if (_view == null)
                {
                    return;
                }

                _view.Button.interactable = isInteractable;
                // Icon and label take the button's own normal or disabled colour, so they dim
                // together with the button.
                var colors = _view.Button.colors;
                _view.Icon.Color = isInteractable ? colors.normalColor : colors.disabledColor;
                if (_view.Text != null)
                {
                    _view.Text.Color = isInteractable ? colors.normalColor : colors.disabledColor;
                }
            }

            /// <summary>
            /// RootPanel and Button are both tagged as root, so they bind the same row root as two
            /// control types.
            /// </summary>
            public class View
            {
                [UiTagRoot]
                public IMgControl RootPanel { get; set; }

                [UiTagRegistry]
                public IUiRegistry Registry { get; private set; }

                [UiTagRoot]
                public IMgButton Button { get; private set; }

                [UiTag("RowSelected")]
                public IMgImage Highlight { get; private set; }

                [UiTag("ToolIcon")]
                public IMgImage Icon { get; private set; }

                [UiTag("txt_label", IsOptional = true)]
                public IMgText Text { get; private set; }
            }
        }

        /// <summary>
        /// Each row's ToolModel is disposed and its tag cleared before the rows are removed. Then
        /// the current tool's subscriptions are flushed, the view is despawned and the signal
        /// handlers are removed. base.Dispose ends everything added with AddTo(this). _view is
        /// dereferenced first, so Initialize must have run.
        /// </summary>
        public override void Dispose()
        {
            foreach (var row in _view.ToolList.Rows)
            {
                (row.Tags.MainTag as ToolModel).Dispose();
                row.Tags.MainTag = null;
            }
            _view.ToolList.ClearRows();
            
            _currentToolDisposables.Flush();
            _uiFactory.DespawnView(_view);
            _view = null;

            _signalBus.Unsubscribe<NextToolSignal>(SelectNextTool);
            _signalBus.Unsubscribe<PreviousToolSignal>(SelectPreviousTool);
            _signalBus.Unsubscribe<FirstToolSignal>(SelectFirstTool);
            _signalBus.Unsubscribe<LastToolSignal>(SelectLastTool);
            _signalBus.Unsubscribe<ShowLineSliderSignal>(ShowLineSlider);
            _signalBus.Unsubscribe<HideLineSliderSignal>(HideLineSlider);
            _signalBus.Unsubscribe<ToggleToolListSignal>(ToggleToolList);
            _signalBus.Unsubscribe<ExpandToolListSignal>(ExpandToolList);
            _signalBus.Unsubscribe<ChangeToolSignal>(ChangeTool);
            
            base.Dispose();
        }

        /// <summary>
        /// Injected method that runs after construction. It ends with RefreshUi; with only
        /// _toolsEnabled set at that point, the current tool panel is the only part shown.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            _view = _uiFactory.Create(_parent).CreateView<ToolListView>();
            _view.Root.RectTransform.FillToParent();

            //  Initialize view button listeners
            _view.CurrentToolButton
                ?.Events.ControlPress
                .Subscribe(_ => OnButtonPressed(ToggleToolList))
                .AddTo(this);

            _view.NextButton
                ?.Events.ControlPress
                .Subscribe(_ => OnButtonPressed(SelectNextTool))
                .AddTo(this);

            _view.PrevButton
                ?.Events.ControlPress
                .Subscribe(_ => OnButtonPressed(SelectPreviousTool))
                .AddTo(this);

            // The first value sets _isPresenter, which GetCurrentSceneState reads; later values
            // refresh the rows only when the value actually changes.
            _permissionsManager.ChangePresenterEnabledStream.Subscribe(OnChangedPresenter)
                .AddTo(this);

            // Any of these three streams re-evaluates every row. State data changes count only
            // when they carry a ModelState.
            ObservableEx.ParameterlessMerge(
                    _playerUiVisibilityController.UserStateUpdated,
                    _stateManager.ActiveStateChangedStream,
                    _stateManager.StateDataChangedStream.Where(args => args.StateData.ModelState != null))
                .Subscribe(_ => RefreshToolModels()).AddTo(this);

            // Subscribing emits the current null value at once; CurrentToolChanged ignores null,
            // so nothing happens until a tool is chosen.
            _currentTool.Subscribe(CurrentToolChanged).AddTo(this);

            _signalBus.Subscribe<ShowLineSliderSignal>(ShowLineSlider);
            _signalBus.Subscribe<HideLineSliderSignal>(HideLineSlider);
            _signalBus.Subscribe<FirstToolSignal>(SelectFirstTool);
            _signalBus.Subscribe<LastToolSignal>(SelectLastTool);
            _signalBus.Subscribe<NextToolSignal>(SelectNextTool);
            _signalBus.Subscribe<PreviousToolSignal>(SelectPreviousTool);
            _signalBus.Subscribe<ToggleToolListSignal>(ToggleToolList);
            _signalBus.Subscribe<ExpandToolListSignal>(ExpandToolList);
            _signalBus.Subscribe<ChangeToolSignal>(ChangeTool);

            RefreshUi();
        }

        /// <summary>
        /// Rebuilds the tool list from scratch in a fixed order and then selects the default tool.
        /// If the default tool is not selectable in the current scene state, SelectTool leaves the
        /// selection unchanged.
        /// </summary>
        public void Reinitialize(PublishData data)
        {
            _toolList.Clear();
            _toolList.Add(_interactToolHandler);
            _toolList.Add(_freeGrabToolHandler);
            _toolList.Add(_drawToolHandler);
            _toolList.Add(_laserPointerToolHandler);
            _toolList.Add(_highlightToolHandler);
            _toolList.Add(_xRayToolHandler);
            _toolList.Add(_colorToolHandler);
            _toolList.Add(_glowToolHandler);
            _toolList.Add(_screenshotToolHandler);
            _toolList.Add(_visibilityToolHandler);
            _toolList.Add(_clearEffectToolHandler);
            _toolList.Add(_beaconToolHandler);
            _toolList.Add(_groupTeleportToolHandler);
            _toolList.Add(_stateActionToolHandler);

            PopulateToolList();

            SelectTool(Tool.DefaultTool);
        }

        /// <summary>
        /// Old models are disposed and their tags cleared before the rows are removed. Each new row
        /// hooks up its view on every attach and selects its tool when pressed.
        /// </summary>
        private void PopulateToolList()
        {
            foreach (var row in _view.ToolList.Rows)
            {
                (row.Tags.MainTag as ToolModel).Dispose();
                row.Tags.MainTag = null;
            }
            _view.ToolList.ClearRows();
            foreach (var toolData in _toolList)
            {
                var toolModel = new ToolModel(toolData);
                var row = _view.ToolList.AddRow(toolModel);
                row.ViewAttachedStream
                    .Subscribe(_ => toolModel.HookupView(_view.ToolList, row))
                    .AddTo(row);
                row.Events.ControlPress
                    .Subscribe(_ => SelectTool(toolModel))
                    .AddTo(row);
            }

            // New rows start with default flags, so a refresh is needed to apply visibility,
            // interactability and selection.
            RefreshToolModels();
        }

        /// <summary>
        /// Recomputes each row's selected, interactable and visible flags from the current scene
        /// state and counts the visible rows. It then decides whether the whole tool UI shows,
        /// sizes the panels by the visible count, and replaces the current tool if it no longer
        /// qualifies.
        /// </summary>
        private void RefreshToolModels()
        {
            int visibleCount = 0;
            foreach (var row in _view.ToolList.Rows)
            {
                var toolModel = row.Tags.MainTag as ToolModel;
                toolModel.IsSelected = IsToolSelected(toolModel.ToolData);
                toolModel.IsInteractable = IsToolSelectable(toolModel.ToolData);
                toolModel.IsVisible = IsToolVisible(toolModel.ToolData);
                row.IsVisible = toolModel.IsVisible;
                row.IsInteractable = toolModel.IsInteractable;
                if (toolModel.IsVisible)
                {
                    ++visibleCount;
                }
            }

            // A single visible row that is the Interact tool hides the whole tool UI, while a
            // single visible row of any other tool shows it. Single requires exactly one Interact
            // row in the list.
            if (visibleCount == 1)
            {
                var interactRow = _view.ToolList.Rows.Single(row =>
                    ((ToolModel) row.Tags.MainTag).ToolData.Type == Tool.ToolType.Interact);

                bool isAugmenter = interactRow.IsVisible;
                ShowTools(!isAugmenter);
            }
            else
            {
                // Zero visible rows hide the tool UI; two or more show it.
                ShowTools(visibleCount != 0);
            }

            // The last SetRect argument grows by a fixed step per visible row and stops at five
            // rows. In portrait it is 150 + 140 × (count − 1), so 3 rows give 430; in landscape it
            // is 95 + 90 × (count − 1), so 3 rows give 275. Zero rows fall into the final else and
            // get the five-row size.
            if (_isPortraitUi)
            {
                _view.ToolList.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, -10);
                if (visibleCount == 1)
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 150);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 150);
                }
                else if (visibleCount == 2)
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 290);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 290);
                }
                else if (visibleCount == 3)
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 430);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 430);
                }
                else if (visibleCount == 4)
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 570);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 570);
                }
                else
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 710);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 0, 710);
                }
            }
            else
            {
                _view.ToolList.RectTransform.SetRect(HorzAnchor.Right, HorzEdge.Right, 10);
                if (visibleCount == 1)
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 95);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 95);
                }
                else if (visibleCount == 2)
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 185);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 185);
                }
                else if (visibleCount == 3)
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 275);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 275);
                }
                else if (visibleCount == 4)
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 365);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 365);
                }
                else
                {
                    _view.ToolList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 455);
                    _view.ToolOptionList.RectTransform.SetRect(VertAnchor.Top, VertEdge.Top, 85, 455);
                }
            }
            ToolListPanelResizedStream.OnNext(Unit.Default);
            ToolOptionsListPanelResizedStream.OnNext(Unit.Default);

            // A current tool that became hidden or unusable is replaced by the default tool. The
            // assert catches the case where the current tool is the default itself, since falling
            // back would then change nothing.
            if (_currentTool.Value != null)
            {
                if (!IsToolVisible(_currentTool.Value) || !IsToolSelectable(_currentTool.Value))
                {
                    Assert.That(
                        _currentTool.Value.Type != Tool.DefaultTool,
                        "Cannot fall back to default tool if default tool is not allowed");

                    SelectTool(Tool.DefaultTool);
                }
            }
        }

        /// <summary>
        /// Rebuilds the option rows from the tool's option models. The options panel shows only
        /// when at least one row was added.
        /// </summary>
        private void PopulateToolOptionList(ITool tool)
        {
            _view.ToolOptionList.ClearRows();
            foreach (var toolOptionModel in tool.ToolOptionsModels)
            {
                var row = _view.ToolOptionList.AddRow(toolOptionModel);
                row.ViewAttachedStream
                    .Subscribe(_ => toolOptionModel.HookupView(row))
                    .AddTo(row);
                row.Events.ControlPress
                    .Subscribe(_ => ToolOptionClicked(toolOptionModel))
                    .AddTo(row);
            }

            ShowToolOptionList(_view.ToolOptionList.Rows.Count > 0);
        }

        /// <summary>
        /// Each of these setters changes one flag and reapplies all panel visibility through
        /// RefreshUi.
        /// </summary>
        private void ShowTools(bool show)
        {
            _toolsEnabled = show;
            RefreshUi();
        }

        private void ShowToolList(bool show)
        {
            _toolListEnabled = show;
            RefreshUi();
        }

        private void ShowToolOptionList(bool show)
        {
            _toolListOptionsEnabled = show;
            RefreshUi();
        }

        private void ShowToolOptionSlider(bool show)
        {
            _toolListSliderEnabled = show;
            RefreshUi();
        }

        /// <summary>
        /// The panels nest: tools, then list, then options and slider. Each panel is active only
        /// when its own flag and every flag above it are set.
        /// </summary>
        private void RefreshUi()
        {
            _view.CurrentToolPanel?.gameObject.SetActive(_toolsEnabled);
            _view.ToolList?.gameObject.SetActive(_toolsEnabled && _toolListEnabled);
            _view.ToolOptionList?.gameObject.SetActive(_toolsEnabled && _toolListEnabled && _toolListOptionsEnabled);
            _view.ToolOptionsSliderPanel?.gameObject.SetActive(_toolsEnabled && _toolListEnabled && _toolListSliderEnabled);
        }

        /// <summary>
        /// Selects the first tool in _toolList with a matching type; nothing happens if no tool
        /// matches.
        /// </summary>
        void SelectTool(Tool.ToolType toolType)
        {
            foreach (var tool in _toolList)
            {
                if (tool.Type == toolType)
                {
                    SelectTool(tool);
                    return;
                }
            }
        }

        void SelectTool(ToolModel tool)
        {
            SelectTool(tool.ToolData);
        }

        /// <summary>
        /// ClickAction is optional; an option without one does nothing when pressed.
        /// </summary>
        void ToolOptionClicked(ToolOptionModel toolOptionModel)
        {
            if (toolOptionModel.ToolOption.ClickAction != null)
            {
                toolOptionModel.ToolOption.ClickAction.Invoke();
            }
        }

        /// <summary>
        /// Unselectable tools and the tool already current are ignored. The old tool is deselected
        /// before the new one is assigned, and assigning runs CurrentToolChanged. Scrolling happens
        /// only when a tool was already current, so the first selection does not scroll.
        /// </summary>
        void SelectTool(ITool tool)
        {
            if (!IsToolSelectable(tool) || tool == _currentTool.Value)
            {
                return;
            }

            if (_currentTool.Value != null)
            {
                _currentTool.Value.OnDeselected();
                ScrollToolListViewToNewTool(tool);
            }

            _currentTool.Value = tool;
        }

        /// <summary>
        /// Scrolls only when the new tool's row exists and is at least partly clipped. The row is
        /// placed in the first visible slot if it lies above the visible area, otherwise in the
        /// last. For example, a list 455 high with rows 90 high gives floor(5.05) = 5 visible rows,
        /// so the last slot is index 4. A zero row height is treated as one visible row to avoid
        /// dividing by zero.
        /// </summary>
        private void ScrollToolListViewToNewTool(ITool newTool)
        {
            int newToolIndexInRows = _view.ToolList.Rows.ToList().IndexOf(
                row => ((ToolModel) row.Tags.MainTag).ToolData == newTool
            );
            if (newToolIndexInRows < 0)
            {
                return;
            }

            if (_view.ToolList.Rows[newToolIndexInRows].IsClipped == MgListClippedStates.None)
            {
                return;
            }

            int firstUnclippedRowIndex = _view.ToolList.Rows.ToList().IndexOf(
                row => row.IsClipped == MgListClippedStates.None);

            bool isNewToolAboveVisibleArea = (newToolIndexInRows < firstUnclippedRowIndex);

            float listHeight = _view.ToolList.RectTransform.sizeDelta.y;
            float rowHeight = _view.ToolList.Rows[newToolIndexInRows].Layout.height;

            int numVisibleRows = (rowHeight == 0) ? 1 : Mathf.FloorToInt(listHeight / rowHeight);

            const int firstVisibleIndex = 0;
            int lastVisibleIndex = numVisibleRows - 1;

            int scrollIndex = isNewToolAboveVisibleArea ? firstVisibleIndex : lastVisibleIndex;

            // FocusRowOnIndex is run through the async processor rather than awaited, so the
            // scroll may finish after this method returns.
            _asyncProcessor.Process(_view.ToolList.FocusRowOnIndex(_view.ToolList.Rows[newToolIndexInRows], scrollIndex));
        }

        /// <summary>
        /// Wraps an action so the button subscriptions in Initialize share one entry point.
        /// </summary>
        void OnButtonPressed(Action action)
        {
            action();
        }

        /// <summary>
        /// Repeated values are ignored, so the rows are refreshed only on the first value and on
        /// real presenter changes.
        /// </summary>
        private void OnChangedPresenter(bool isPresenter)
        {
            bool changedPresenter = !_isPresenter.HasValue || _isPresenter.Value != isPresenter;
            _isPresenter = isPresenter;
            if (!changedPresenter)
            {
                return;
            }

            RefreshToolModels();
        }

        /// <summary>
        /// Flips only the list flag; the tool panel itself stays governed by _toolsEnabled.
        /// </summary>
        private void ToggleToolList()
        {
            ShowToolList(!_toolListEnabled);
        }

        private void ChangeTool(ChangeToolSignal signal)
        {
            SelectTool(signal.Tool);
        }

        private void ExpandToolList(ExpandToolListSignal signal)
        {
            ShowToolList(signal.IsExpanded);
        }

        /// <summary>
        /// Shows the slider with an inverted value: an input of 0.25 sets the slider to 0.75, and
        /// an input of 1.4 is clamped to 1 and sets 0. The callback is subscribed directly to the
        /// slider's stream, so it receives the slider's own values. Each call adds one more
        /// subscription until HideLineSlider flushes them all.
        /// </summary>
        private void ShowLineSlider(ShowLineSliderSignal data)
        {
            ShowToolOptionSlider(true);

            OptionsSlider.Value = 1 - Mathf.Clamp(data.Value, 0f, 1f);

            OptionsSlider.ValueChangeStream
                .Subscribe(data.Callback)
                .AddTo(_toolSliderSubscriptions);
        }

        /// <summary>
        /// Removes every slider callback before hiding the panel, so a hidden slider reports to no
        /// one.
        /// </summary>
        private void HideLineSlider()
        {
            _toolSliderSubscriptions.Flush();

            ShowToolOptionSlider(false);
        }

        /// <summary>
        /// Mathf.Repeat wraps the index: with 4 selectable tools and the current tool at index 3,
        /// Repeat(4, 4) gives 0. If the current tool is not in the list, IndexOf gives −1, so the
        /// first tool is chosen. With no selectable tools it falls back to the default tool.
        /// </summary>
        private void SelectNextTool()
        {
            var selectable = GetSelectableToolsList();
            if (selectable.Count == 0)
            {
                SelectTool(Tool.DefaultTool);
                return;
            }

            int index = selectable.IndexOf(_currentTool.Value);
            index = (int) Mathf.Repeat(index + 1, selectable.Count);
            SelectTool(selectable[index]);
        }

        /// <summary>
        /// Wraps backwards: with 4 tools, index 0 becomes Repeat(−1, 4) = 3. A current tool missing
        /// from the list gives Repeat(−2, 4) = 2. With no selectable tools it falls back to the
        /// default tool.
        /// </summary>
        private void SelectPreviousTool()
        {
            var selectable = GetSelectableToolsList();
            if (selectable.Count == 0)
            {
                SelectTool(Tool.DefaultTool);
                return;
            }

            int index = selectable.IndexOf(_currentTool.Value);
            index = (int) Mathf.Repeat(index - 1, selectable.Count);
            SelectTool(selectable[index]);
        }

        /// <summary>
        /// The signal parameter is optional so this method can serve both as a signal handler and
        /// as a plain call. With no selectable tools it falls back to the default tool.
        /// </summary>
        private void SelectFirstTool(FirstToolSignal signal = null)
        {
            var selectable = GetSelectableToolsList();
            if (selectable.Count == 0)
            {
                SelectTool(Tool.DefaultTool);
                return;
            }

            SelectTool(selectable.First());
        }

        /// <summary>
        /// With no selectable tools it falls back to the default tool.
        /// </summary>
        private void SelectLastTool()
        {
            var selectable = GetSelectableToolsList();
            if (selectable.Count == 0)
            {
                SelectTool(Tool.DefaultTool);
                return;
            }

            SelectTool(selectable.Last());
        }

        /// <summary>
        /// Reads the flags cached by the last RefreshToolModels rather than recomputing them, and
        /// keeps row order.
        /// </summary>
        List<ITool> GetSelectableToolsList()
        {
            return _view.ToolList.Rows.Select(row => (ToolModel) row.Tags.MainTag).ToList()
                .Where(toolModel => toolModel.IsInteractable && toolModel.IsVisible)
                .Select(toolModel => toolModel.ToolData).ToList();
        }

        /// <summary>
        /// Order matters: earlier per-tool subscriptions are flushed first, then the type signal
        /// fires, then a state tool subscribes to rebuild its options whenever the active state
        /// changes. After OnSelected, the icon, the row highlights and the options list are
        /// updated, and any open slider is closed.
        /// </summary>
        void CurrentToolChanged(ITool tool)
        {
            if (tool == null)
            {
                return;
            }

            _currentToolDisposables.Flush();
            _currentToolSignal.Fire(tool.Type);

            if (tool.Type == Tool.ToolType.StateTool)
            {
                _stateManager.ActiveStateChangedStream.Subscribe(
                    _ => PopulateToolOptionList(tool)
                ).AddTo(_currentToolDisposables);
            }

            tool.OnSelected();

            if (_view.CurrentToolIcon != null)
            {
                _view.CurrentToolIcon.Sprite = tool.Icon;
            }

            foreach (var row in _view.ToolList.Rows)
            {
                var toolModel = row.Tags.MainTag as ToolModel;
                toolModel.IsSelected = IsToolSelected(toolModel.ToolData);
            }

            PopulateToolOptionList(tool);
            HideLineSlider();
        }

        /// <summary>
        /// A tool is visible when its own IsVisible check passes, its VisibleToolStates pass
        /// HasAllFlags against the current scene state, and either the scene settings enable
        /// ReviewLinkPresenterTools or the tool's UI key resolves as visible.
        /// </summary>
        bool IsToolVisible(ITool tool)
        {
            return tool.IsVisible()
                   && EnumHelper.HasAllFlags(tool.VisibleToolStates, GetCurrentSceneState())
                   //The product can change this behavior, via the PSS
                   && (_sceneSettings.DeepLink.ReviewLinkPresenterTools
                       || _playerUiVisibilityController.ResolveUiKeyVisibility(tool.UiVisibilityKey));
        }

        /// <summary>
        /// Selectability depends only on EnabledToolStates, so a tool can be selectable but hidden;
        /// GetSelectableToolsList requires both.
        /// </summary>
        bool IsToolSelectable(ITool tool)
        {
            return EnumHelper.HasAllFlags(tool.EnabledToolStates, GetCurrentSceneState());
        }

        /// <summary>
        /// Always sets exactly one of Presenter or Observer and one of Multiplayer or SinglePlayer,
        /// plus ArTracking and ArSearching when they apply. For example, an observer who is
        /// connected and anchored gets Observer | Multiplayer | ArTracking.
        /// </summary>
        Tool.ToolSceneState GetCurrentSceneState()
        {
            Tool.ToolSceneState state = Tool.ToolSceneState.None;

            if (_permissionsManager.ChangePresenterEnabledStream != null && _isPresenter.Value)
            {
                state |= Tool.ToolSceneState.Presenter;
            }
            else
            {
                state |= Tool.ToolSceneState.Observer;
            }

            if (_explorerClient.IsConnected.Value)
            {
                state |= Tool.ToolSceneState.Multiplayer;
            }
            else
            {
                state |= Tool.ToolSceneState.SinglePlayer;
            }

            if (_sceneController.IsAnchored.Value)
            {
                state |= Tool.ToolSceneState.ArTracking;
            }

            if (_sceneController.IsArSearching)
            {
                state |= Tool.ToolSceneState.ArSearching;
            }

            return state;
        }

        /// <summary>
        /// Compares references, so only the exact handler instance held in _currentTool counts as
        /// selected.
        /// </summary>
        bool IsToolSelected(ITool tool)
        {
            return _currentTool.Value == tool;
        }}
}
