/*
 * Holds name constants for the MenuBar schema: the bar root, a button and a separator, keyed
 * MenuBar@<GlobalId>. MenuBarButton and MenuBarSeparator both declare txt_label and Background
 * with equal strings.
 */
namespace ModestTree.UiSchema.MenuBar
{
	public static class MenuBar
	{
		public const string GlobalId = @"MenuBar";
		public const string UiKey = @"MenuBar@MenuBar";
		public const string MenuList = @"MenuList";
		public const string MenuListContentPanel = @"MenuListContentPanel";
		/// <summary>
		/// Seven icon names follow the two menu-list names.
		/// </summary>
		public const string FreePlayModesIcon = @"FreePlayModesIcon";
		public const string ArModeIcon = @"ArModeIcon";
		public const string StateDetailsIcon = @"StateDetailsIcon";
		public const string PartsListIcon = @"PartsListIcon";
		public const string SettingsIcon = @"SettingsIcon";
		public const string LeafIcon = @"LeafIcon";
		public const string MultiplayerSettingsIcon = @"MultiplayerSettingsIcon";
		public const string MenuListBackground = @"MenuListBackground";
	}

	public static class MenuBarButton
	{
		public const string GlobalId = @"MenuBarButton";
		public const string UiKey = @"MenuBar@MenuBarButton";
		public const string Icon = @"Icon";
		public const string txt_label = @"txt_label";
		/// <summary>
		/// The Default set has five names: text, icon, and normal, highlighted and clicked. The
		/// Selected set matches it one for one, while the Disabled set has only text and icon.
		/// </summary>
		public const string DefaultText = @"DefaultText";
		public const string DefaultIcon = @"DefaultIcon";
		public const string DefaultNormal = @"DefaultNormal";
		public const string DefaultHighlighted = @"DefaultHighlighted";
		public const string DefaultClicked = @"DefaultClicked";
		public const string SelectedText = @"SelectedText";
		public const string SelectedIcon = @"SelectedIcon";
		public const string SelectedNormal = @"SelectedNormal";
		public const string SelectedHighlighted = @"SelectedHighlighted";
		public const string SelectedClicked = @"SelectedClicked";
		public const string DisabledText = @"DisabledText";
		public const string DisabledIcon = @"DisabledIcon";
		public const string Background = @"Background";
	}

	/// <summary>
	/// Besides its identity pair, the separator declares only a label name and a background name.
	/// </summary>
	public static class MenuBarSeparator
	{
		public const string GlobalId = @"MenuBarSeparator";
		public const string UiKey = @"MenuBar@MenuBarSeparator";
		public const string txt_label = @"txt_label";
		public const string Background = @"Background";
	}
}
