/*
 * Builds a panel image and turns it into a one-direction stacking layout. A vertical or horizontal
 * layout handler is chosen by LayoutType, and a child size fitter can be added that grows the
 * panel along the stacking axis only. The same description keys map onto different handler fields
 * depending on the direction, so a key such as PaddingLeft does not mean the same thing in both
 * branches.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
	public class LayoutGroupBuilder : UiControlBuilderBase<MgImage>
	{
		public static class PropertyNames
		{
			public const string FitToChildren = "FitToChildren";
			public const string LayoutType = "LayoutType";
			public const string PaddingLeft = "PaddingLeft";
			public const string PaddingRight = "PaddingRight";
			public const string PaddingTop = "PaddingTop";
			public const string PaddingBottom = "PaddingBottom";
			public const string Spacing = "Spacing";
			public const string ControlSize = "ControlChildSize";
			public const string Color = "Color";
			// For grid layout
			public const string CellSizeX = "CellSizeX";
			public const string CellSizeY = "CellSizeY";
			public const string SpacingX = "SpacingX";
			public const string SpacingY = "SpacingY";
			public const string StartCorner = "StartCorner";
			public const string StartAxis = "StartAxis";
			public const string Constraint = "Constraint";
			public const string ConstraintCount = "ConstraintCount";
		}

		public enum LayoutTypes
		{
			Grid, Horizontal, Vertical,
		}

		[Inject]
		public LayoutGroupBuilder()
		{}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.FitToChildren);
			properties.Add(PropertyNames.LayoutType);
			properties.Add(PropertyNames.PaddingLeft);
			properties.Add(PropertyNames.PaddingRight);
			properties.Add(PropertyNames.PaddingTop);
			properties.Add(PropertyNames.PaddingBottom);
			properties.Add(PropertyNames.Spacing);
			properties.Add(PropertyNames.ControlSize);
			properties.Add(PropertyNames.Color);
			properties.Add(PropertyNames.CellSizeX);
			properties.Add(PropertyNames.CellSizeY);
			properties.Add(PropertyNames.SpacingX);
			properties.Add(PropertyNames.SpacingY);
			properties.Add(PropertyNames.StartCorner);
			properties.Add(PropertyNames.StartAxis);
			properties.Add(PropertyNames.Constraint);
			properties.Add(PropertyNames.ConstraintCount);
		}

		protected override void ApplyProperties(MgImage panel, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			base.ApplyProperties(panel, info, rootKeyPair, objectRegistry);
			// Colour defaults to clear, which has zero alpha, so the panel image shows nothing
			// unless Color is given.
			panel.color = info.GetProperty(PropertyNames.Color, Color.clear);
			// Read once, this value decides both the size fitter's axes and which layout handler
			// is added.
			var layoutType = info.GetProperty<LayoutTypes>(PropertyNames.LayoutType);

			// FitToChildren defaults to false; when it is set, the fitter expands along the
			// stacking axis and leaves the other axis alone.
			if (info.GetProperty(PropertyNames.FitToChildren, false))
			{
				var sizeFitter = panel.gameObject.AddComponent<MgChildSizeFitter>();
				if (layoutType == LayoutTypes.Vertical)
				{
					sizeFitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.FitToChildren;
					sizeFitter.HorizontalExpandMode = MgChildSizeFitter.HorizontalExpandModes.None;
				}
				else
				{
					// Any value other than Vertical is asserted to be Horizontal here, so
					// FitToChildren is accepted only together with one of the two stacking
					// directions.
					Assert.IsEqual(layoutType, LayoutTypes.Horizontal);
					sizeFitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.None;
					sizeFitter.HorizontalExpandMode = MgChildSizeFitter.HorizontalExpandModes.FitToChildren;
				}
			}

			// Vertical and Horizontal share one case block and split inside it, so each build adds
			// exactly one layout handler.
			switch (layoutType)
			{
				case LayoutTypes.Vertical:
				case LayoutTypes.Horizontal:
					{
						if (layoutType == LayoutTypes.Vertical)
						{
							var layoutHandler = panel.gameObject.AddComponent<MgVerticalLayoutHandler>();
							// ControlChildSize defaults to true; in a vertical stack it sets
							// whether the handler controls child width, the axis across the stack.
							layoutHandler.ControlWidth = info.GetProperty(PropertyNames.ControlSize, true);
							// note: if a Vertical/HorizontalLayoutGroup is used, controlWidth (horizontal group) and controlWidth (vertical) usually need to be on the same setting (true/false) as per manual
							// https://docs.unity3d.com/Manual/HorizontalLayoutGroup.html
							// https://docs.unity3d.com/Manual/VerticalLayoutGroup.html
							layoutHandler.Spacing = info.GetProperty(PropertyNames.Spacing, 0f);
							// The handler stacks from the top and insets its children from the left.
							layoutHandler.PaddingTop = info.GetProperty(PropertyNames.PaddingTop, 0f);
							// Spacing and both padding values fall back to 0; PaddingLeft is
							// stored as the handler's Indent.
							layoutHandler.Indent = info.GetProperty(PropertyNames.PaddingLeft, 0f);
						}
						else
						{
							Assert.IsEqual(layoutType, LayoutTypes.Horizontal);
							var layoutHandler = panel.gameObject.AddComponent<MgHorizontalLayoutHandler>();
							// In a horizontal stack the same ControlChildSize flag sets control of
							// child height instead, and it still defaults to true.
							layoutHandler.ControlHeight = info.GetProperty(PropertyNames.ControlSize, true);
							// note: if a Vertical/HorizontalLayoutGroup is used, controlWidth (horizontal group) and controlWidth (vertical) usually need to be on the same setting (true/false) as per manual
							// https://docs.unity3d.com/Manual/HorizontalLayoutGroup.html
							// https://docs.unity3d.com/Manual/VerticalLayoutGroup.html
							layoutHandler.Spacing = info.GetProperty(PropertyNames.Spacing, 0f);
							// The handler stacks from the left and insets its children from the top.
							layoutHandler.PaddingStart = info.GetProperty(PropertyNames.PaddingLeft, 0f);
							// The padding roles swap relative to the vertical branch: PaddingLeft
							// feeds PaddingStart and PaddingTop feeds Indent, so for example
							// PaddingTop 5 sets the start offset of a vertical stack but the
							// indent of a horizontal one.
							layoutHandler.Indent = info.GetProperty(PropertyNames.PaddingTop, 0f);
						}
					}
					break;
				case LayoutTypes.Grid:
					{
						throw Assert.CreateException("TODO");
					}
				default:
					{
						throw Assert.CreateException();
					}
			}
		}
	}
}
