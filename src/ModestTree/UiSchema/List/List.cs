/*
 * Names the List root and its ListRow, which has a label name and a selected-colors name. Both
 * UiKeys use the List@ prefix, as in List@ListRow.
 */
using System.Collections.Generic;

namespace ModestTree.UiSchema.List
{
	public static class List
	{
		public const string GlobalId = @"List";
		public const string UiKey = @"List@List";
	}

	public static class ListRow
	{
		public const string GlobalId = @"ListRow";
		public const string UiKey = @"List@ListRow";
		public const string txt_label = @"txt_label";
		public const string clrs_selectedcolors = @"clrs_selectedcolors";
	}
}
