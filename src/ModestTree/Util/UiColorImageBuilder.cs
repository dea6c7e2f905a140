/*
 * Builds an MgImage whose only setting here is its tint, taken from an optional Color property on
 * top of the shared control properties.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
	public class UiColorImageBuilder : UiControlBuilderBase<MgImage>
	{
		public static class PropertyNames
		{
			public const string Color = "Color";
		}

		[Inject]
		public UiColorImageBuilder()
		{}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.Color);
		}

		protected override void InitProperties(MgImage control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			base.InitProperties(control, info, rootKeyPair, objectRegistry);

			// White is set during init, so an image without a Color property is opaque white
			// rather than keeping whatever colour the template had.
			control.color = Color.white;
		}

		protected override void ApplyProperties(MgImage control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

			// This runs after InitProperties, so a given Color replaces the white default.
			info.ApplyProperty<Color>(PropertyNames.Color, (value) => { control.color = value; });
		}
	}
}
