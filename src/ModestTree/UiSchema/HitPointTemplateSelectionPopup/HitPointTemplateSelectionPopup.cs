/*
 * Defines name constants for the HitPointTemplateSelectionPopup schema in three static classes.
 * Each UiKey is the schema name, an @ sign and the class's GlobalId, as in
 * HitPointTemplateSelectionPopup@TemplateTag, and every other value repeats its identifier.
 */
namespace ModestTree.UiSchema.HitPointTemplateSelectionPopup
{
	public static class HitPointTemplateSelectionPopup
	{
		public const string GlobalId = @"HitPointTemplateSelectionPopup";
		public const string UiKey = @"HitPointTemplateSelectionPopup@HitPointTemplateSelectionPopup";
		public const string HitPointIcon = @"HitPointIcon";
		public const string LabelIcon = @"LabelIcon";
		public const string btn_Cancel = @"btn_Cancel";
		public const string btn_CreateTemplate = @"btn_CreateTemplate";
		public const string SearchInputField = @"SearchInputField";
		public const string TemplatesList = @"TemplatesList";
	}

	public static class TemplateRowItem
	{
		public const string GlobalId = @"TemplateRowItem";
		public const string UiKey = @"HitPointTemplateSelectionPopup@TemplateRowItem";
		/// <summary>
		/// The two numbered tag panels, pnl_Tag1 and pnl_Tag2, are separate constants, so a third
		/// tag slot would need one of its own.
		/// </summary>
		public const string pnl_Tag1 = @"pnl_Tag1";
		public const string pnl_Tag2 = @"pnl_Tag2";
		public const string btn_ContextMenu = @"btn_ContextMenu";
		public const string img_Dots = @"img_Dots";
		public const string txt_TemplateTitle = @"txt_TemplateTitle";
		public const string txt_TemplateSubTitle = @"txt_TemplateSubTitle";
		/// <summary>
		/// btn_TemplateRow and btn_ContextMenu are distinct strings, so the row and its menu button
		/// each have their own name.
		/// </summary>
		public const string btn_TemplateRow = @"btn_TemplateRow";
		public const string img_ThumbnailImage = @"img_ThumbnailImage";
	}

	public static class TemplateTag
	{
		public const string GlobalId = @"TemplateTag";
		public const string UiKey = @"HitPointTemplateSelectionPopup@TemplateTag";
		public const string txt_TagTitle = @"txt_TagTitle";
		public const string img_TagIcon = @"img_TagIcon";
	}
}
