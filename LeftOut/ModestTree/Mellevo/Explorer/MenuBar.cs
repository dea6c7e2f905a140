/*
 * Builds a horizontal, non-scrolling menu list under a given transform, with one row per option
 * passed to PopulateMenuBar, and reports clicks on enabled rows through MenuButtonPressed. Each
 * row is backed by a MenuOptionModel whose reactive selected, enabled, text and sprite values
 * drive the row's button, label and icon once the list attaches a view. The SelectedOption,
 * IsArEnabled and IsMultiplayerEnabled setters each recompute the model flags, so changes show on
 * rows that are already populated. Initialize must run before PopulateMenuBar or MenuOptionSprite,
 * because it creates the registry and view that they use.
 */
using System;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer
{
	public class MenuBar : DisposableCollectorBase
	{
		public enum MenuOption
		{
			StateDetails,
			Modes,
			Screenshot,
			AR,
			PartsList,
			Settings,
			Multiplayer,
			Separator
		}

		readonly IUiFactory _uiFactory;
		readonly IUiFactory _menuOptionSeparatorUiFactory;

		readonly Transform _parent;

		UiObjectRegistry _ui;

		UiFactoryListRowFactory _menuOptionSeparatorRowFactory;

		View _view;
		/// <summary>
		/// Defaults to StateDetails, so that option shows as selected before anything assigns a
		/// selection.
		/// </summary>
		MenuOption _selectedOption = MenuOption.StateDetails;

		/// <summary>
		/// Emits the option of a clicked row only when that row's model is enabled.
		/// </summary>
		public Subject<MenuOption> MenuButtonPressed = new Subject<MenuOption>();

		public MenuOption SelectedOption
		{
			get => _selectedOption;
			set
			{
				_selectedOption = value;
				UpdateMenuBarState();
			}
		}

		bool _isMultiplayerEnabled;
		public bool IsMultiplayerEnabled
		{
			get => _isMultiplayerEnabled;
			set
			{
				_isMultiplayerEnabled = value;
				UpdateMenuBarState();
			}
		}

		bool _isArEnabled;
		public bool IsArEnabled
		{
			get => _isArEnabled;
			set
			{
				_isArEnabled = value;
				UpdateMenuBarState();
			}
		}

		/// <summary>
		/// Holds one model per row in list order, separators included, and is rebuilt by
		/// PopulateMenuBar.
		/// </summary>
		List<MenuOptionModel> _menuOptions = new List<MenuOptionModel>();

		public MenuBar([Inject(Id = "MenuBarFactory", Optional = true)] IUiFactory uiFactory, [Inject(Id = "RowSeparatorFactory", Optional = true)] IUiFactory menuOptionSeparatorUiFactory, Transform parent)
		{
			_uiFactory = uiFactory;
			_menuOptionSeparatorUiFactory = menuOptionSeparatorUiFactory;
			_parent = parent;
		}

		/// <summary>
		/// Creates the registry and view, then follows the list's view-attached and layout-updated
		/// streams; AddTo ties both subscriptions to this collector's disposal.
		/// </summary>
		[Inject]
		public void Initialize()
		{
			_ui = _uiFactory.Create(_parent);
			_view = _ui.CreateView<View>();

			_view.Root.RectTransform.FillToParent();

			_view.List.Scrollable = false;
			_menuOptionSeparatorRowFactory = new UiFactoryListRowFactory(_menuOptionSeparatorUiFactory);

			_view.List.ListLayout = MgList.Layout.Horizontal;

			// Rows are bound to their models only when the list attaches a view, so values set on
			// a model earlier still appear once binding happens.
			_view.List.ViewAttachedStream.Subscribe(SlideListPopulator).AddTo(this);
			// Relayouts change the total row width, so the bar is resized each time to match it.
			_view.List.HorizontalLayoutUpdatedStream.Subscribe(UpdateMenuBarSize).AddTo(this);
		}

		/// <summary>
		/// StateDetails and PartsList get spaced names; every other option uses its enum name, so
		/// AR shows as "AR".
		/// </summary>
		public string MenuOptionName(MenuOption option)
		{
			switch (option)
			{
				case MenuOption.StateDetails:
					return "State Details";
				case MenuOption.PartsList:
					return "Parts List";
				default:
					return option.ToString();
			}
		}

		/// <summary>
		/// Separator has no icon and throws here, which is why AddOption returns before calling
		/// this for separators.
		/// </summary>
		public Sprite MenuOptionSprite(MenuOption option)
		{
			Assert.That(_ui != null);
			switch (option)
			{
				case MenuOption.StateDetails:
					return _ui.Get<Sprite>("StateDetailsIcon");
				case MenuOption.Modes:
					return _ui.Get<Sprite>("FreePlayModesIcon");
				case MenuOption.Screenshot:
					return _ui.Get<Sprite>("ScreenshotIcon");
				case MenuOption.AR:
					return _ui.Get<Sprite>("ArModeIcon");
				case MenuOption.PartsList:
					return _ui.Get<Sprite>("PartsListIcon");
				case MenuOption.Settings:
					return _ui.Get<Sprite>("SettingsIcon");
				case MenuOption.Multiplayer:
					return _ui.Get<Sprite>("MultiplayerSettingsIcon");
				default:
					throw new System.NotImplementedException("Unhandled menu option '{0}'".Fmt(option.ToString()));
			}
		}

		/// <summary>
		/// New models start unselected and enabled, so the state update at the end is needed to
		/// apply the current selection and AR and Multiplayer flags to them.
		/// </summary>
		public void PopulateMenuBar(List<MenuOption> options)
		{
			_view.List.ClearRows();
			_menuOptions.Clear();

			foreach (var option in options)
			{
				AddOption(option);
			}

			UpdateMenuBarState();
		}

		void AddOption(MenuOption option)
		{
			var model = new MenuOptionModel(option);
			_menuOptions.Add(model);
			var row = _view.List.AddRow(model);
			// Separator rows use the separator factory and get no text, icon or click handling.
			if (option == MenuOption.Separator)
			{
				row.ViewFactory = _menuOptionSeparatorRowFactory;
				return;
			}

			model.Text.Value = MenuOptionName(option);

			model.Sprite.Value = MenuOptionSprite(option);

			// The click subscription is tied to the menu bar's disposal, not to clearing the rows.
			row.MouseClickStream.Use().Subscribe(_ => { MenuOptionPressed(model); }).AddTo(this);
		}

		/// <summary>
		/// Enabled is checked at click time, so an AR or Multiplayer row that was turned off after
		/// population emits nothing.
		/// </summary>
		void MenuOptionPressed(MenuOptionModel optionModel)
		{
			if (!optionModel.IsEnabled.Value)
			{
				return;
			}
			MenuButtonPressed.OnNext(optionModel.Option);
		}

		/// <summary>
		/// Only AR and Multiplayer have their enabled flag set here; other options keep the model's
		/// initial true. Selection is an exact match on the option, so if an option is listed
		/// twice, both of its rows show as selected.
		/// </summary>
		void UpdateMenuBarState()
		{
			foreach (var menuOptionModel in _menuOptions)
			{
				menuOptionModel.IsSelected.Value = menuOptionModel.Option == SelectedOption;
				switch (menuOptionModel.Option)
				{
					case MenuOption.AR:
						menuOptionModel.IsEnabled.Value = IsArEnabled;
						break;
					case MenuOption.Multiplayer:
						menuOptionModel.IsEnabled.Value = IsMultiplayerEnabled;
						break;
				}
			}
		}

		/// <summary>
		/// Gives the list, its content panel and the background the same total layout width; the
		/// content panel is centred rather than stretched.
		/// </summary>
		void UpdateMenuBarSize()
		{
			var width = _view.List.LayoutTotalWidth;
			_view.List.RectTransform.SetRect(HorzAnchor.Stretch , HorzEdge.Center, 0, width);
			_view.List.ContentPanel.RectTransform.SetRect(HorzAnchor.Center , HorzEdge.Center, 0, width);
			_view.Background.RectTransform.SetRect(HorzAnchor.Stretch, HorzEdge.Center, 0, width);
		}

		/// <summary>
		/// Runs for each row view the list attaches. Separator rows are recognised by their factory
		/// and skipped; every other row is handed to its model to bind colours, text and icon.
		/// </summary>
		void SlideListPopulator(MgList.RowModel model)
		{
			var row = UiListStandardController.GetRow(model);

			if (model.ViewFactory == _menuOptionSeparatorRowFactory)
			{
				return;
			}

			((MenuOptionModel) model.MainTag).HookupView(model);
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		public class Factory : PlaceholderFactory<Transform, MenuBar>
		{
		}

		/// <summary>
		/// Keeps one row's reactive state apart from any view, so the row can be bound again
		/// whenever the list attaches a view.
		/// </summary>
		public class MenuOptionModel
		{
			/// <summary>
			/// Holds the bindings for the view that is currently attached; clearing it on detach
			/// lets the next HookupView start fresh.
			/// </summary>
			CompositeDisposable _currentRowSubscriptions = new CompositeDisposable();
			MenuOption _option;
			ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>(false);
			ReactiveProperty<bool> _isEnabled = new ReactiveProperty<bool>(true);
			ReactiveProperty<string> _text = new ReactiveProperty<string>();
			ReactiveProperty<Sprite> _sprite = new ReactiveProperty<Sprite>();

			public CompositeDisposable CurrentRowSubscriptions => _currentRowSubscriptions;

			public MenuOption Option
			{
				get => _option;
				private set => _option = value;
			}

			public ReactiveProperty<bool> IsSelected
			{
				get => _isSelected;
				set => _isSelected = value;
			}

			public ReactiveProperty<bool> IsEnabled
			{
				get => _isEnabled;
				set => _isEnabled = value;
			}

			public ReactiveProperty<string> Text
			{
				get => _text;
				set => _text = value;
			}

			public ReactiveProperty<Sprite> Sprite
			{
				get => _sprite;
				set => _sprite = value;
			}


			public MenuOptionModel(MenuOption option)
			{
				_option = option;
			}

			/// <summary>
			/// Reads the label, icon, button and colour entries from the row view's registry and
			/// binds them to this model; it returns early when the list has no row for the model.
			/// </summary>
			public void HookupView(MgList.RowModel rowModel)
			{
				MgColorBlock selectedColorBlock, defaultColorBlock;
				var row = UiListStandardController.GetRow(rowModel);

				if (row == null)
				{
					return;
				}

				// Clearing on detach disposes the bindings below, so a view that is reused
				// elsewhere is no longer updated by this model.
				rowModel.ViewDetachedStream.Subscribe(delegate { CurrentRowSubscriptions.Clear(); }).AddTo(_currentRowSubscriptions);
				var label = row.View.Registry.Get<MgText>("txt_label");
				var icon = row.View.Registry.Get<MgImage>("Icon");
				var button = row.View.Registry.Get<MgButton>("MenuBarButton");
				Color defaultTextColor = row.View.Registry.Get<Color>("DefaultText");
				Color defaultIconColor = row.View.Registry.Get<Color>("DefaultIcon");
				Color selectedTextColor = row.View.Registry.Get<Color>("SelectedText");
				Color selectedIconColor = row.View.Registry.Get<Color>("SelectedIcon");
				Color disabledTextColor = row.View.Registry.Get<Color>("DisabledText");
				Color disabledIconColor = row.View.Registry.Get<Color>("DisabledIcon");

				defaultColorBlock = new MgColorBlock();
				defaultColorBlock.normalColor = row.View.Registry.Get<Color>("DefaultNormal");
				defaultColorBlock.highlightedColor = row.View.Registry.Get<Color>("DefaultHighlighted");
				defaultColorBlock.pressedColor = row.View.Registry.Get<Color>("DefaultClicked");
				// The disabled colour equals the normal colour, so a disabled button keeps its
				// normal background; the text and icon colours carry the disabled look instead.
				defaultColorBlock.disabledColor = defaultColorBlock.normalColor;
				defaultColorBlock.fadeDuration = 0.1f;
				defaultColorBlock.colorMultiplier = 1f;

				selectedColorBlock = new MgColorBlock();
				selectedColorBlock.normalColor = row.View.Registry.Get<Color>("SelectedNormal");
				selectedColorBlock.highlightedColor = row.View.Registry.Get<Color>("SelectedHighlighted");
				selectedColorBlock.pressedColor = row.View.Registry.Get<Color>("SelectedClicked");
				selectedColorBlock.disabledColor = selectedColorBlock.normalColor;
				selectedColorBlock.fadeDuration = 0.1f;
				selectedColorBlock.colorMultiplier = 1f;

				// Runs when either flag changes. Selected takes priority over disabled, so a
				// selected but disabled row shows the selected text and icon colours while staying
				// non-interactable.
				ObservableEx.ParameterlessMerge(IsSelected, IsEnabled)
					.Subscribe(delegate
 {
	 button.colors = IsSelected.Value ? selectedColorBlock : defaultColorBlock;
	 button.interactable = IsEnabled.Value;

	 var textColor = defaultTextColor;
	 var iconColor = defaultIconColor;
	 if (IsSelected.Value)
	 {
		 textColor = selectedTextColor;
		 iconColor = selectedIconColor;
	 }
	 else if (!IsEnabled.Value)
	 {
		 textColor = disabledTextColor;
		 iconColor = disabledIconColor;
	 }

	 label.color = textColor;
	 icon.color = iconColor;
 })
					.AddTo(_currentRowSubscriptions);

				Text.Subscribe(text => { label.text = text; })
					.AddTo(_currentRowSubscriptions);

				Sprite.Subscribe(image => { icon.sprite = image; })
					.AddTo(_currentRowSubscriptions);
			}
		}

		/// <summary>
		/// The tagged properties are filled from the registry's tagged controls by CreateView in
		/// Initialize.
		/// </summary>
		public class View
		{
			[UiTagRoot]
			public MgMonoControl Root { get; private set; }

			[UiTag("MenuList")]
			public MgList List { get; private set; }

			[UiTag("MenuListBackground")]
			public MgImage Background { get; private set; }
		}
	}
}
