/*
 * Extends the panel builder by attaching an MgGridLayoutHandler to the built control and setting
 * its layout method, cell size and spacing from the description.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
	public class GridLayoutBuilder : UiPanelBuilder
	{
		public static class PropertyNames
		{
			public const string FitToChildren = "FitToChildren";
			public const string LayoutMethod = "LayoutType";
			public const string CellWidth = "CellWidth";
			public const string CellHeight = "CellHeight";
			public const string HSpacing = "HSpacing";
			public const string VSpacing = "VSpacing";
		}

		[Inject]
		public GridLayoutBuilder()
		{}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.LayoutMethod);
			properties.Add(PropertyNames.CellWidth);
			properties.Add(PropertyNames.CellHeight);
			properties.Add(PropertyNames.HSpacing);
			properties.Add(PropertyNames.VSpacing);
		}

		protected override void ApplyProperties(MgUiControl control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

			// A new handler is added each time this runs, after the panel's background, mask and
			// fit-to-children settings are applied.
			var gridHandler = control.gameObject.AddComponent<MgGridLayoutHandler>();

			// The layout method is read under the key "LayoutType" and is set only when present,
			// so otherwise the handler keeps its own value.
			info.ApplyProperty<MgGridLayoutHandler.LayoutMethods>(PropertyNames.LayoutMethod,
				(value) => { gridHandler.LayoutMethod = value; });

			// Each side of the cell defaults to 100 on its own, so a description with only
			// CellWidth 40 gives a 40 by 100 cell.
			gridHandler.CellSize = new Vector2(
				info.GetProperty<float>(PropertyNames.CellWidth, 100),
				info.GetProperty<float>(PropertyNames.CellHeight, 100));

			// Spacing falls back to 0 on each axis separately.
			gridHandler.Spacing = new Vector2(
				info.GetProperty<float>(PropertyNames.HSpacing, 0),
				info.GetProperty<float>(PropertyNames.VSpacing, 0));
		}
	}
}
