/*
 * Builds an MgColorBlock value from six optional properties: four state colours, a colour
 * multiplier and a fade duration. CreateDefault supplies a complete block before any property is
 * read. InitObject then replaces each field only where its property is present, passing the
 * field's current value as the fallback. As a result, a description can override any subset of the
 * fields.
 */
using UnityEngine;
using System.Collections.Generic;
using ModestTree.Util;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Util
{
	public class UiColorBlockBuilder : ExtendableDataObjectBuilder<MgColorBlock>
	{
		public static class PropertyNames
		{
			public const string Normal = "Normal";
			public const string Highlighted = "Highlighted";
			public const string Pressed = "Pressed";
			public const string Disabled = "Disabled";
			public const string ColorMultiplier = "ColorMultiplier";
			public const string FadeDuration = "FadeDuration";
		}

		[Inject]
		public UiColorBlockBuilder()
		{}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.Normal);
			properties.Add(PropertyNames.Highlighted);
			properties.Add(PropertyNames.Pressed);
			properties.Add(PropertyNames.Disabled);
			properties.Add(PropertyNames.ColorMultiplier);
			properties.Add(PropertyNames.FadeDuration);
		}

		protected override MgColorBlock CreateDefault()
		{
			// The state colours are opaque and step down from white through 0.85 and 0.7 to 0.5
			// grey for the normal, highlighted, pressed and disabled states.
			var defaultColorBlock = new MgColorBlock();
			defaultColorBlock.normalColor = new Color(1f, 1f, 1f, 1f);
			defaultColorBlock.highlightedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
			defaultColorBlock.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
			defaultColorBlock.disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);
			defaultColorBlock.colorMultiplier = 1f;
			defaultColorBlock.fadeDuration = 0.1f;
			return defaultColorBlock;
		}

		protected override void InitObject(ref MgColorBlock obj, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			// Each field falls back to itself. For example, a description giving only Pressed as
			// red yields a red pressed colour, while the other three colours, multiplier 1 and
			// fade 0.1 come from CreateDefault.
			obj.normalColor = info.GetProperty(PropertyNames.Normal, obj.normalColor);
			obj.highlightedColor = info.GetProperty(PropertyNames.Highlighted, obj.highlightedColor);
			obj.pressedColor = info.GetProperty(PropertyNames.Pressed, obj.pressedColor);
			obj.disabledColor = info.GetProperty(PropertyNames.Disabled, obj.disabledColor);
			obj.colorMultiplier = info.GetProperty(PropertyNames.ColorMultiplier, obj.colorMultiplier);
			obj.fadeDuration = info.GetProperty(PropertyNames.FadeDuration, obj.fadeDuration);
		}
	}
}
