/*
 * Configures the generic MgControl, whose visual is an MgImage built from the declared properties.
 * ApplyProperties first lets the base apply its own properties, then works out a sprite, an image
 * type and a colour. Without ResourceName there is no sprite and the default colour is clear. With
 * ResourceName the sprite comes from the injected SpriteAtlasManager and the default colour
 * becomes white, and Slices further turns it into a sliced sprite. A declared Color or Style then
 * overrides those defaults when the values are written to the image.
 */
using System.Collections.Generic;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Util
{
    public class UiControlBuilder : UiControlBuilderBase<MgControl>
    {
        /// <summary>
        /// Used only to load the sprite named by ResourceName, looked up together with the root key
        /// pair.
        /// </summary>
        readonly SpriteAtlasManager _spriteAtlasManager;

        [Inject]
        public UiControlBuilder(SpriteAtlasManager spriteAtlasManager)
        {
            _spriteAtlasManager = spriteAtlasManager;
        }

        public static class PropertyNames
        {
            public const string ResourceName = "ResourceName";
            public const string Slices = "Slices";
            public const string Style = "Style";
            public const string Color = "Color";
            public const string FillCenter = "FillCenter";
            public const string PreserveAspect = "PreserveAspect";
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

        /// <summary>
        /// Adds nothing beyond the base initialisation.
        /// </summary>
        protected override void InitProperties(
            MgControl control, UiObjectInfo info,
            UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);
        }

        protected override void ApplyProperties(
            MgControl control, UiObjectInfo info,
            UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

            // Defaults for a control with no ResourceName: no sprite, Simple type and a clear
            // colour. The image is therefore invisible unless Color is declared.
            UnityEngine.Sprite sprite = null;
            var imageType = UnityEngine.UI.Image.Type.Simple;
            var imageColor = UnityEngine.Color.clear;

            string resourceName;
            if (info.TryGetProperty(PropertyNames.ResourceName, out resourceName))
            {
                sprite = _spriteAtlasManager.LoadSpriteFromAtlas(rootKeyPair, resourceName);
                // A loaded sprite defaults to white, which shows it untinted.
                imageColor = UnityEngine.Color.white;

                UnityEngine.Vector4 border;
                // Slices is read as a Vector4 border in Unity's left, bottom, right, top order.
                // The rebuilt sprite keeps the source texture, rect and pixels per unit, with no
                // extrusion.
                if (info.TryGetProperty(PropertyNames.Slices, out border))
                {
                    // Slicing needs a new sprite over the sprite's own region with the border applied.
                    // The pivot is the region centre in normalized coordinates, that is 0.5,0.5
                    // for any region size.
                    sprite = UnityEngine.Sprite.Create(
                        sprite.texture,
                        sprite.rect,
                        new UnityEngine.Vector2(0.5f, 0.5f),
                        sprite.pixelsPerUnit, 0, UnityEngine.SpriteMeshType.Tight, border);
                    // Only a sliced sprite switches the default type to Sliced, and a declared
                    // Style can still override it below.
                    imageType = UnityEngine.UI.Image.Type.Sliced;
                }
            }

            // This runs whether or not a sprite was resolved, so every MgControl configured here
            // ends up with an MgImage.
            var image = control.GetOrAddComp<MgImage>();

            image.sprite = sprite;
            // Color and Style fall back to the defaults computed above. PreserveAspect defaults to
            // false and FillCenter to true.
            image.color = info.GetProperty(PropertyNames.Color, imageColor);
            image.type = info.GetProperty(PropertyNames.Style, imageType);
            image.preserveAspect = info.GetProperty(PropertyNames.PreserveAspect, false);
            image.fillCenter = info.GetProperty(PropertyNames.FillCenter, true);
        }
    }
}
