/*
 * Builds a horizontal, non-scrolling bar of menu option buttons, keeps each button's colors, label
 * and icon in step with per-option reactive state, and publishes the pressed option on
 * MenuButtonPressed. Initialize must run before any other member, because it creates the view,
 * hooks each attached row view to its MenuOptionModel, and resizes the bar whenever the horizontal
 * layout changes. PopulateMenuBar, the SelectedOption setter and the IsPresenter setter all end in
 * UpdateMenuBarState. That method recomputes the selected and enabled flags and rebinds every
 * click subscription from scratch. Separator entries get their own row view factory, and the row
 * populator skips them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using Assert = ModestTree.Assert;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Maintains the state and view of a selectable list of menu option buttons in a horizontal layout
    /// Generates an alert when one of the items are selected.
    /// </summary>
    public class MenuBar : DisposableCollectorBase
    {
        /// <summary>
        /// Fires after UpdateMenuBarSize has resized the list, its content panel and the background
        /// to the layout's total width.
        /// </summary>
        public readonly Subject MenuBarSizeChangedStream = new Subject();

        /// <summary>
        /// Holds one option's state as reactive properties and serves as its list row's main tag.
        /// Both the row populator and the click binding find the model again by casting
        /// Tags.MainTag back to this type.
        /// </summary>
        public class MenuOptionModel
        {
            /// <summary>
            /// Resolved by tag from the row view's registry in HookupView. The two ColorBlock
            /// properties are not tagged and are filled in by HookupView from the tagged colors.
            /// </summary>
            public class View
            {
                [UiTag("MenuBarButton")]
                public MgButton Button { get; private set; }

                [UiTag("txt_label")]
                public IMgText Label { get; private set; }

                [UiTag("Icon")]
                public IMgImage Icon { get; private set; }

                [UiTag("DefaultText")]
                public Color DefaultTextColor { get; private set; }
                [UiTag("DefaultIcon")]
                public Color DefaultIconColor { get; private set; }

                [UiTag("SelectedText")]
                public Color SelectedTextColor { get; private set; }
                [UiTag("SelectedIcon")]
                public Color SelectedIconColor { get; private set; }

                [UiTag("DisabledText")]
                public Color DisabledTextColor { get; private set; }
                [UiTag("DisabledIcon")]
                public Color DisabledIconColor { get; private set; }

                [UiTag("DefaultNormal")]
                public Color DefaultColorBlockNormal { get; private set; }
                [UiTag("DefaultHighlighted")]
                public Color DefaultColorBlockHighlighted { get; private set; }
                [UiTag("DefaultClicked")]
                public Color DefaultColorBlockClicked { get; private set; }

                [UiTag("SelectedNormal")]
                public Color SelectedColorBlockNormal { get; private set; }
                [UiTag("SelectedHighlighted")]
                public Color SelectedColorBlockHighlighted { get; private set; }
                [UiTag("SelectedClicked")]
                public Color SelectedColorBlockClicked { get; private set; }

                public ColorBlock DefaultColorBlock { get; set; }
                public ColorBlock SelectedColorBlock { get; set; }
            }

            /// <summary>
            /// Holds every subscription tied to the currently attached row view, including the
            /// detach subscription itself, so that one Flush on detach stops this model from
            /// writing to that view.
            /// </summary>
            readonly DisposeGroup _currentRowSubscriptions = new DisposeGroup();
            public DisposeGroup CurrentRowSubscriptions { get { return _currentRowSubscriptions; } }

            MenuOption _option;
            public MenuOption Option
            {
                get
                {
                    return _option;
                }
                private set
                {
                    _option = value;
                }
            }

            /// <summary>
            /// IsSelected and IsEnabled are written by MenuBar.UpdateMenuBarState. Once a view is
            /// hooked up, a change to either reapplies colors through UpdateColors.
            /// </summary>
            ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>(false);
            public ReactiveProperty<bool> IsSelected
            {
                get { return _isSelected; }
                set { _isSelected = value; }
            }
            ReactiveProperty<bool> _isEnabled = new ReactiveProperty<bool>(true);
            public ReactiveProperty<bool> IsEnabled
            {
                get { return _isEnabled; }
                set { _isEnabled = value; }
            }

            /// <summary>
            /// Text and Sprite are set in AddOption, possibly before any row view exists.
            /// Subscribing in HookupView delivers the current value, so the label and icon still
            /// appear.
            /// </summary>
            ReactiveProperty<string> _text = new ReactiveProperty<string>();
            public ReactiveProperty<string> Text
            {
                get { return _text; }
                set { _text = value; }
            }
            ReactiveProperty<Sprite> _sprite = new ReactiveProperty<Sprite>();
            public ReactiveProperty<Sprite> Sprite
            {
                get { return _sprite; }
                set { _sprite = value; }
            }

            View _view;

            public MenuOptionModel(MenuOption option)
            {
                _option = option;
            }

            /// <summary>
            /// Called from MenuBarRowListPopulator each time the row's view attaches. The detach
            /// subscription goes in first, so everything added after it is released together with
            /// it. The color blocks are assigned before the IsSelected/IsEnabled subscription,
            /// because UpdateColors reads them.
            /// </summary>
            public void HookupView(IMgListRowModel rowModel)
            {
                _view = rowModel.View.Registry.CreateView<View>();

                rowModel.ViewDetachedStream.Subscribe(
                    () =>
                {
                    // Disposes every subscription in the group, including this one.
                    CurrentRowSubscriptions.Flush();
                }).AddTo(CurrentRowSubscriptions);

                // Inits the custom state transitions specific to our utility to make the icon/label maintain the same color
                var defaultColorBlock = new ColorBlock
                {
                    normalColor = _view.DefaultColorBlockNormal,
                    selectedColor = _view.DefaultColorBlockNormal,
                    highlightedColor = _view.DefaultColorBlockHighlighted,
                    pressedColor = _view.DefaultColorBlockClicked,
                    disabledColor = _view.DefaultColorBlockNormal,
                    fadeDuration = .1f,
                    colorMultiplier = 1.0f,
                };
                // The disabled and selected slots reuse the normal color, so a non-interactable
                // button keeps its normal tint. Its disabled look comes only from the label and
                // icon colors chosen in UpdateColors.
                _view.DefaultColorBlock = defaultColorBlock;

                var selectedColorBlock = new ColorBlock
                {
                    normalColor = _view.SelectedColorBlockNormal,
                    selectedColor = _view.SelectedColorBlockNormal,
                    highlightedColor = _view.SelectedColorBlockHighlighted,
                    pressedColor = _view.SelectedColorBlockClicked,
                    disabledColor = _view.SelectedColorBlockNormal,
                    fadeDuration = .1f,
                    colorMultiplier = 1.0f,
                };
                _view.SelectedColorBlock = selectedColorBlock;

                ObservableEx.ParameterlessMerge(IsSelected, IsEnabled).Subscribe(
                    () =>
                {
                    UpdateColors();
                }).AddTo(_currentRowSubscriptions);

                _view.Button.DoStateTransition();

                Text.Subscribe(
                    name =>
                {
                    UpdateLabel(name);
                }).AddTo(_currentRowSubscriptions);

                Sprite.Subscribe(
                    icon =>
                {
                    UpdateIcon(icon);
                }).AddTo(_currentRowSubscriptions);
            }

            /// <summary>
            /// Selection takes precedence over disabled. For example, with selected=true and
            /// enabled=false, the button shows the selected block and the selected text and icon
            /// colors, yet it is not interactable. With selected=false and enabled=false, it shows
            /// the default block and the disabled text and icon colors.
            /// </summary>
            void UpdateColors()
            {
                _view.Button.colors = IsSelected.Value ?
                    _view.SelectedColorBlock : _view.DefaultColorBlock;

                _view.Button.interactable = IsEnabled.Value;

                var currentTextColor = _view.DefaultTextColor;
                var currentIconColor = _view.DefaultIconColor;

                if (IsSelected.Value)
                {
                    currentTextColor = _view.SelectedTextColor;
                    currentIconColor = _view.SelectedIconColor;
                }
                else if (!IsEnabled.Value)
                {
                    currentTextColor = _view.DisabledTextColor;
                    currentIconColor = _view.DisabledIconColor;
                }

                _view.Label.Color = currentTextColor;
                _view.Icon.Color = currentIconColor;
            }

            void UpdateLabel(string name)
            {
                _view.Label.Text = name;
            }

            void UpdateIcon(Sprite icon)
            {
                _view.Icon.Sprite = icon;
            }
        }

        /// <summary>
        /// None means no selection, and Separator is a spacer row with no text or icon.
        /// MenuOptionSprite throws for None, so None must not be passed to PopulateMenuBar.
        /// </summary>
        public enum MenuOption
        {
            None,
            Modes,
            AR,
            PartsList,
            Separator,
            StateDetails,
        }

        /// <summary>
        /// Resolved from the root that _uiFactory creates under the parent transform in Initialize.
        /// </summary>
        public class MenuBarView
        {
            [UiTagRegistry]
            public IUiRegistry Registry { get; private set; }

            [UiTagRoot]
            public IMgControl Root { get; private set; }

            [UiTag("MenuList")]
            public IMgList List { get; private set; }

            [UiTag("MenuListBackground")]
            public IMgImage Background { get; private set; }
        }

        /// <summary>
        /// Zenject factory; the Transform argument becomes the constructor's parent.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, MenuBar>
        {
        }

        /// <summary>
        /// None means nothing is selected. The setter reruns UpdateMenuBarState, so it needs
        /// Initialize to have run first.
        /// </summary>
        MenuOption _selectedOption = MenuOption.None;
        public MenuOption SelectedOption
        {
            get
            {
                return _selectedOption;
            }
            set
            {
                _selectedOption = value;
                UpdateMenuBarState();
            }
        }

        /// <summary>
        /// Click subscriptions for the enabled rows. This group is flushed at the start of each
        /// UpdateMenuBarState, so a row never ends up with two handlers.
        /// </summary>
        readonly DisposeGroup _menuItemClickDisposeGroup = new DisposeGroup();
        /// <summary>
        /// One model per row, in the same order the rows were added.
        /// </summary>
        readonly List<MenuOptionModel> _menuOptions = new List<MenuOptionModel>();

        readonly Transform _parent;
        readonly IUiFactory _uiFactory;
        readonly IUiFactory _menuOptionSeparatorUiFactory;

        MenuBarView _view;
        public MenuBarView View
        {
            get
            {
                return _view;
            }
        }

        /// <summary>
        /// Also acts as a marker: rows whose ViewFactory is this exact instance are recognised as
        /// separators by reference.
        /// </summary>
        IMgListRowViewFactory _menuOptionSeparatorRowFactory;

        /// <summary>
        /// The setter only stores the flag and reruns UpdateMenuBarState.
        /// </summary>
        bool _isPresenter;
        public bool IsPresenter
        {
            get
            {
                return _isPresenter;
            }
            set
            {
                _isPresenter = value;
                UpdateMenuBarState();
            }
        }

        /// <summary>
        /// Only stores its arguments; nothing is built until Initialize. Both factories are
        /// optional injections picked by id.
        /// </summary>
        public MenuBar(Transform parent,
            [InjectOptional(Id = "MenuBarFactory")] IUiFactory uiFactory,
            [InjectOptional(Id = "RowSeparatorFactory")] IUiFactory menuOptionSeparatorUiFactory)
        {
            _parent = parent;
            _uiFactory = uiFactory;
            _menuOptionSeparatorUiFactory = menuOptionSeparatorUiFactory;
        }

        /// <summary>
        /// Run by Zenject after construction. The view must exist before the separator row factory
        /// is created, because that factory needs the list. Turning scrolling off and sizing to the
        /// total layout width keeps the bar exactly as wide as its content.
        /// </summary>
        [Inject]
        public void Initialize()
        {
            _view = _uiFactory.Create(_parent).CreateView<MenuBarView>();
            _view.Root.RectTransform.FillToParent();
            _view.List.Scrollable = false;
            _menuOptionSeparatorRowFactory = new MgListRowViewFactory(_view.List, _menuOptionSeparatorUiFactory);

            _view.List.ListLayout = MgListLayout.Horizontal;
            _view.List.ViewAttachedStream.Subscribe(MenuBarRowListPopulator).AddTo(this);

            _view.List.HorizontalLayoutUpdatedStream.Subscribe(_ =>
            {
                UpdateMenuBarSize();
            }).AddTo(this);

        }

        /// <summary>
        /// Despawns the view, then lets the base class dispose everything added with AddTo(this).
        /// Calls that read _view after this point would fail.
        /// </summary>
        public override void Dispose()
        {
            _uiFactory.DespawnView(_view);
            _view = null;

            base.Dispose();
        }

        /// <summary>
        /// For example, PartsList gives "Parts List", StateDetails gives "Details", and AR falls
        /// through to its enum name, "AR".
        /// </summary>
        public string MenuOptionName(MenuOption option)
        {
            switch (option)
            {
                case MenuOption.PartsList:
                    return "Parts List";
                case MenuOption.StateDetails:
                    return "Details";
                default:
                    return option.ToString();
            }
        }

        /// <summary>
        /// Looks up each icon by key in the menu bar view's registry, so it needs Initialize to
        /// have run. It throws NotImplementedException for None and Separator.
        /// </summary>
        public Sprite MenuOptionSprite(MenuOption option)
        {
            Assert.That(_view != null);
            
            switch (option)
            {
                case MenuOption.StateDetails:
                    return _view.Registry.Get<Sprite>("StateDetailsIcon");
                case MenuOption.Modes:
                    return _view.Registry.Get<Sprite>("FreePlayModesIcon");
                case MenuOption.AR:
                    return _view.Registry.Get<Sprite>("ArModeIcon");
                case MenuOption.PartsList:
                    return _view.Registry.Get<Sprite>("PartsListIcon");
                default:
                    throw new NotImplementedException("Unhandled menu option '{0}'".Fmt(option.ToString()));
            }
        }

        /// <summary>
        /// Clears the old click subscriptions, rows and models before adding the new ones, and
        /// hides the list when there are no options. If PartsList is selected and the new options
        /// are [Modes, AR], the selection drops to None. The field is set directly here because
        /// UpdateMenuBarState is called once at the end anyway. Duplicate options each get their
        /// own row, and all of them are marked selected.
        /// </summary>
        public void PopulateMenuBar(List<MenuOption> options)
        {
            _menuItemClickDisposeGroup.Flush();
            _view.List.ClearRows();
            _menuOptions.Clear();

            _view.List.gameObject.SetActive(options.Count > 0);

            foreach (var option in options)
            {
                AddOption(option);
            }

            if (_selectedOption != MenuOption.None && !options.Contains(_selectedOption))
            {
                _selectedOption = MenuOption.None;
            }

            UpdateMenuBarState();
        }

        void AddOption(MenuOption option)
        {
            var optionModel = new MenuOptionModel(option);
            _menuOptions.Add(optionModel);

            // The model becomes the row's main tag; the lookups in UpdateMenuBarState and
            // MenuBarRowListPopulator depend on this.
            var rowModel = _view.List.AddRow(optionModel);

            // Separators get the separator view factory and never receive text or an icon, which
            // also keeps them away from the throwing default in MenuOptionSprite.
            if (option == MenuOption.Separator)
            {
                rowModel.ViewFactory = _menuOptionSeparatorRowFactory;
                return;
            }

            optionModel.Text.Value = MenuOptionName(option);
            optionModel.Sprite.Value = MenuOptionSprite(option);
        }

        /// <summary>
        /// Emits the option of a pressed row. Only enabled, non-separator rows have a handler
        /// bound.
        /// </summary>
        public Subject<MenuOption> MenuButtonPressed = new Subject<MenuOption>();

        void MenuOptionPressed(MenuOptionModel optionModel)
        {
            MenuButtonPressed.OnNext(optionModel.Option);
        }

        /// <summary>
        /// Marks as selected every model whose option equals _selectedOption and forces separators
        /// to disabled on each pass. Other options keep whatever IsEnabled value they have. Each
        /// enabled model is then matched to its row by reference, scanning every row, and gets a
        /// fresh ControlPress handler. The background is hidden when there are no options.
        /// </summary>
        void UpdateMenuBarState()
        {
            _menuItemClickDisposeGroup.Flush();

            _view.Background.gameObject.SetActive(_menuOptions.Count != 0);

            foreach (var menuOption in _menuOptions)
            {
                menuOption.IsSelected.Value = menuOption.Option == _selectedOption;

                if (menuOption.Option == MenuOption.Separator)
                {
                    menuOption.IsEnabled.Value = false;
                }

                if (menuOption.IsEnabled.Value)
                {
                    // Iterate over the rows screens so we can use the MgButton as the click trigger
                    foreach (var model in _view.List.Rows)
                    {
                        // Use ControlPress so that the button highlight state appears the same as an MgButton
                        if ((MenuOptionModel)model.Tags.MainTag == menuOption)
                        {
                            // Added to _menuItemClickDisposeGroup, so the next UpdateMenuBarState
                            // or PopulateMenuBar removes it.
                            model.Events.ControlPress.Subscribe(
                                _ =>
                            {
                                MenuOptionPressed(menuOption);
                            }).AddTo(_menuItemClickDisposeGroup);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The list and background are centered on their parent, and the content panel is
        /// left-aligned inside the list, all at the same width. With a total layout width of 300,
        /// all three become 300 wide.
        /// </summary>
        void UpdateMenuBarSize()
        {
            var size = _view.List.LayoutTotalWidth;

            _view.List.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0, size);
            _view.List.ContentPanel.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, 0, size);
            _view.Background.RectTransform.SetRect(HorzAnchor.Center, HorzEdge.Center, 0, size);

            MenuBarSizeChangedStream.OnNext();
        }

        /// <summary>
        /// Subscribed to the list's ViewAttachedStream in Initialize, so it runs each time a row
        /// view attaches. Separator rows are recognised by their factory and get no model hookup.
        /// </summary>
        void MenuBarRowListPopulator(IMgListRowModel model)
        {
            if (model.ViewFactory == _menuOptionSeparatorRowFactory)
            {
                return;
            }

            var optionModel = (MenuOptionModel)model.Tags.MainTag;
            optionModel.HookupView(model);
        }
    }
}
