/*
 * Builds generic MgUiControl panels. It applies the four fit-to-children direction settings and
 * adds an MgImage only when a background colour or masking is requested. The mask graphic is shown
 * only when a background colour was given.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
	public class UiPanelBuilder : UiControlBuilderBase<MgUiControl>
	{
		public static class PropertyNames
		{
			public const string BackgroundColor = "BackgroundColor";
			public const string Masked = "Masked";
		}

		[Inject]
		public UiPanelBuilder()
		{}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.BackgroundColor);
			properties.Add(PropertyNames.Masked);
			properties.Add(MguiUiBuilderUtil.PropertyNames.FitToChildrenUp);
			properties.Add(MguiUiBuilderUtil.PropertyNames.FitToChildrenDown);
			properties.Add(MguiUiBuilderUtil.PropertyNames.FitToChildrenLeft);
			properties.Add(MguiUiBuilderUtil.PropertyNames.FitToChildrenRight);
		}

		protected override void ApplyProperties(MgUiControl control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			// The nullable read separates a missing BackgroundColor from any actual colour,
			// including clear.
			Color? bgColor = info.TryGetPropertyNullable<Color>(PropertyNames.BackgroundColor);
			bool masked = info.GetProperty(PropertyNames.Masked, false);

			// Fit-to-children settings are applied before any image or mask is added.
			control.ApplyFitToChildrenProperties(info);

			if (bgColor != null)
			{
				var graphic = control.gameObject.GetOrAddComp<MgImage>();

				graphic.color = bgColor.Value;

				if (masked)
				{
					var mask = graphic.gameObject.AddComponent<MgMask>();
					// With a background colour, showMaskGraphic is true, so that colour stays
					// visible.
					mask.showMaskGraphic = true;
				}
			}
			else if (masked)
			{
				// Masking without a background still gets an image, made clear and hidden through
				// showMaskGraphic false, so the mask has a graphic to use.
				var graphic = control.gameObject.GetOrAddComp<MgImage>();

				graphic.color = Color.clear;

				var mask = graphic.gameObject.AddComponent<MgMask>();
				mask.showMaskGraphic = false;
			}
		}
	}
}
