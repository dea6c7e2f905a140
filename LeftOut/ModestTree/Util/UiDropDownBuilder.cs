/*
 * Builds MgDropdown controls by adding three properties to the selectable builder's set: a
 * template transform, a caption text and a caption image. The template is read without a default,
 * then hidden, and its MgText child becomes the item text. The caption text and image are applied
 * only when present, and each one is also added to the control's target graphics.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
	public class UiDropDownBuilder : UiSelectableBuilder<MgDropdown>
	{
		public static class PropertyNames
		{
			public const string CaptionText = "CaptionText";
			public const string CaptionImage = "CaptionImage";
			public const string Template = "Template";
		}

		[Inject]
		public UiDropDownBuilder()
		{}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.CaptionText);
			properties.Add(PropertyNames.CaptionImage);
			properties.Add(PropertyNames.Template);
		}

		protected override void ApplyProperties(MgDropdown control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			base.ApplyProperties(control, info, rootKeyPair, objectRegistry);
			control.template = info.GetProperty<UnityEngine.RectTransform>(PropertyNames.Template);
			// The template object is hidden as soon as it is assigned, and it is searched for the
			// item text right after.
			control.template.gameObject.SetActive(false);
			control.itemText = control.template.GetComponentInChildren<MgText>();

			info.ApplyProperty<MgText>(PropertyNames.CaptionText,
				(value) => { control.captionText = value; control.targetGraphics.Add(value); });

			info.ApplyProperty<MgImage>(PropertyNames.CaptionImage,
				(value) => { control.captionImage = value; control.targetGraphics.Add(value); });
		}
	}
}
