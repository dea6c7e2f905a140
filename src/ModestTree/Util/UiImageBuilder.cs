/*
 * Builds sprite images in three steps. The sprite is looked up by ResourceName in the atlas
 * manager, scoped by the root key pair, and is optionally rebuilt with nine-slice borders. Style,
 * colour and aspect settings are then applied on top of the Simple type set during init.
 */
using System;
using UnityEngine;
using ModestTree.Dalrelor;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
	public class UiImageBuilder : UiControlBuilderBase<MgImage>
	{
		readonly SpriteAtlasManager _spriteAtlasManager;

		public static class PropertyNames
		{
			public const string Style = "Style";
			public const string Slices = "Slices";
			public const string Color = "Color";
			public const string FillCenter = "FillCenter";
			public const string ResourceName = "ResourceName";
			public const string PreserveAspect = "PreserveAspect";
		}

		[Inject]
		public UiImageBuilder(SpriteAtlasManager spriteAtlasManager)
		{
			_spriteAtlasManager = spriteAtlasManager;
		}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.ResourceName);
			properties.Add(PropertyNames.Slices);
			properties.Add(PropertyNames.Style);
			properties.Add(PropertyNames.Color);
			properties.Add(PropertyNames.FillCenter);
			properties.Add(PropertyNames.PreserveAspect);
		}

		protected override void InitProperties(MgImage control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			base.InitProperties(control, info, rootKeyPair, objectRegistry);

			// default it to simple type
			control.type = MgImage.Type.Simple;
		}

		protected override void ApplyProperties(MgImage control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

			var imageResourceName = info.GetProperty<string>(PropertyNames.ResourceName);
			var sprite = _spriteAtlasManager.LoadSpriteFromAtlas(rootKeyPair, imageResourceName);

			Vector4 slices;
			// Slices holds the border widths in Unity's order of left, bottom, right, top. The
			// rebuilt sprite keeps the original texture rect and pixels per unit and uses a centre
			// pivot, no extrusion and a full-rect mesh.
			if (info.TryGetProperty<Vector4>(PropertyNames.Slices, out slices))
			{
				// need to re-create sprite sans the border - there isn't an easy way to modify border later on when using it
				sprite = Sprite.Create(sprite.texture, sprite.textureRect,
					new Vector2(0.5f, 0.5f), sprite.pixelsPerUnit, 0,
					SpriteMeshType.FullRect, slices);

				// Slicing switches the image to Sliced, and FillCenter, which defaults to true, is
				// read only in this case.
				control.type = MgImage.Type.Sliced;
				bool fillCenterProperty = info.GetProperty(PropertyNames.FillCenter, true);
				control.fillCenter = fillCenterProperty;
			}

			// Style is applied after the slice branch, so an explicit Style takes priority over
			// both the Simple default and the Sliced choice.
			info.ApplyProperty<MgImage.Type>(PropertyNames.Style, (cur) => { control.type = cur; });
			control.sprite = sprite;
			// Colour defaults to white and PreserveAspect to false.
			control.color = info.GetProperty(PropertyNames.Color, Color.white);
			control.preserveAspect = info.GetProperty<bool>(PropertyNames.PreserveAspect, false);
		}
	}
}
