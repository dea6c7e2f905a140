/*
 * Builds an MgSpriteState from three optional sprite properties for the highlighted, pressed and
 * disabled states.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.Util
{
    // $Id="aipv355g"
    public class UiSpriteStateBuilder : ExtendableDataObjectBuilder<MgSpriteState>
    {
        [Inject]
        public UiSpriteStateBuilder()
        {
        }

        public static class PropertyNames
        {
            public const string Highlighted = "Highlighted";
            public const string Pressed = "Pressed";
            public const string Disabled = "Disabled";
        }

        protected override void GetValidProperties(
            HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.Highlighted);
            properties.Add(PropertyNames.Pressed);
            properties.Add(PropertyNames.Disabled);
        }

        /// <summary>
        /// obj is passed by ref because MgSpriteState is a value type, read elsewhere as a
        /// nullable; without ref these assignments would only change a copy.
        /// </summary>
        protected override void InitObject(
            ref MgSpriteState obj, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            // Each slot comes from its own property through TryGetProperty, so a layout may give
            // any subset of the three sprites.
            obj.highlightedSprite = info.TryGetProperty<Sprite>(PropertyNames.Highlighted);
            obj.pressedSprite = info.TryGetProperty<Sprite>(PropertyNames.Pressed);
            obj.disabledSprite = info.TryGetProperty<Sprite>(PropertyNames.Disabled);
        }
    }
}
