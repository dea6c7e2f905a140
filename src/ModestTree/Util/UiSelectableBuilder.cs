/*
 * Shared base for builders of selectable controls, adding target-graphic and transition handling
 * on top of the generic control builder. InitProperties disables navigation and resets the target
 * graphics and transition. ApplyProperties replaces the graphics from TargetImage. The first
 * finalize pass resolves the Transition property, whose value may be a sprite state, a colour
 * block or a bare transition mode.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Util
{
    // $Id="aipuk6c3"
    public abstract class UiSelectableBuilder<T>
        : UiControlBuilderBase<T> where T : MgSelectable
    {
        public static class PropertyNames
        {
            public const string TargetImage = "TargetImage";
            public const string Transition = "Transition";
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.TargetImage);
            properties.Add(PropertyNames.Transition);
        }

        protected override void InitProperties(
            T control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);

            // Don't do any auto-navigation
            control.navigation = new UnityEngine.UI.Navigation
            {
                mode = UnityEngine.UI.Navigation.Mode.None,
            };

            // Each control starts with its own empty graphics list; TargetImage in ApplyProperties
            // replaces it, and ColorTint stays the mode unless Transition changes it.
            control.targetGraphics = new List<MgGraphic>();
            control.transition = MgSelectable.Transition.ColorTint;
        }

        protected override void ApplyProperties(
            T control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);

            if (info.HasProperty(PropertyNames.TargetImage))
            {
                var graphics = info.GetProperties<MgGraphic>(PropertyNames.TargetImage);
                control.targetGraphics = graphics;
            }
        }

        public override void FinalizeObjectPropertiesFirstPass(UiObjectInfo info)
        {
            base.FinalizeObjectPropertiesFirstPass(info);

            TrySetTransitions((T)info.Value, info);
        }

        /// <summary>
        /// Transition is read as three possible types: a sprite state wins over a colour block,
        /// which wins over a bare mode. For example, a colour block sets colors and forces
        /// ColorTint, while a missing Transition leaves the mode from InitProperties.
        /// </summary>
        private void TrySetTransitions(T selectable, UiObjectInfo info)
        {
            var colorBlock = info.TryGetPropertyNullable<MgColorBlock>(PropertyNames.Transition);
            var spriteState = info.TryGetPropertyNullable<MgSpriteState>(PropertyNames.Transition);
            var typedTransition = info.TryGetPropertyNullable<MgSelectable.Transition>(PropertyNames.Transition);

            if (spriteState != null)
            {
                // A sprite state and a colour block must not both resolve from the same property.
                Assert.That(colorBlock == null);
                selectable.spriteState = spriteState.Value;
                selectable.transition = MgSelectable.Transition.SpriteSwap;
            }
            else if (colorBlock != null)
            {
                selectable.colors = colorBlock.Value;
                selectable.transition = MgSelectable.Transition.ColorTint;
            }
            else if (typedTransition != null)
            {
                selectable.transition = typedTransition.Value;
            }
        }
    }
}
