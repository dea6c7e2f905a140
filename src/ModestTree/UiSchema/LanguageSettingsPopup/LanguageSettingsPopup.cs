/*
 * Collects name constants for the LanguageSettingsPopup schema in six static classes keyed
 * LanguageSettingsPopup@<GlobalId>, and InputField and ScrollbarVertical declare only their
 * identity pair. The class InputField shares its name with the sibling namespace
 * ModestTree.UiSchema.InputField. Inside this namespace the bare name binds to the class, because
 * members of the innermost namespace are searched before outer ones.
 */
namespace ModestTree.UiSchema.LanguageSettingsPopup
{
	public static class EditDropdownListItemTemplate
	{
		public const string GlobalId = @"EditDropdownListItemTemplate";
		public const string UiKey = @"LanguageSettingsPopup@EditDropdownListItemTemplate";
		public const string text = @"text";
		public const string selectedImage = @"selectedImage";
	}

	public static class EditableDropdown
	{
		public const string GlobalId = @"EditableDropdown";
		public const string UiKey = @"LanguageSettingsPopup@EditableDropdown";
		public const string Label = @"Label";
	}

	public static class InputField
	{
		public const string GlobalId = @"InputField";
		public const string UiKey = @"LanguageSettingsPopup@InputField";
	}

	public static class LanguageRow
	{
		public const string GlobalId = @"LanguageRow";
		public const string UiKey = @"LanguageSettingsPopup@LanguageRow";
		/// <summary>
		/// The row declares a Toggle, a code dropdown, a Name, and Upload, Download and Delete
		/// buttons.
		/// </summary>
		public const string Toggle = @"Toggle";
		public const string LanguageCodeDropdown = @"LanguageCodeDropdown";
		public const string Name = @"Name";
		public const string UploadButton = @"UploadButton";
		public const string DownloadButton = @"DownloadButton";
		public const string DeleteButton = @"DeleteButton";
	}

	public static class LanguageSettingsPopup
	{
		public const string GlobalId = @"LanguageSettingsPopup";
		public const string UiKey = @"LanguageSettingsPopup@LanguageSettingsPopup";
		public const string btn_Done = @"btn_Done";
		public const string txt_Done = @"txt_Done";
		public const string LanguagePanel = @"LanguagePanel";
		public const string LanguagesList = @"LanguagesList";
		public const string btn_Add = @"btn_Add";
	}

	public static class ScrollbarVertical
	{
		public const string GlobalId = @"ScrollbarVertical";
		public const string UiKey = @"LanguageSettingsPopup@ScrollbarVertical";
	}
}
