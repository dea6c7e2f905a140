/*
 * Builds MgToggle controls. InitProperties turns the toggle off with a Fade transition.
 * ApplyProperties sets the graphic lists for the check, multi (dash) and uncheck states, IsOn, the
 * transition, and the optional colour blocks for each state. Here the base ApplyProperties runs
 * last, after the toggle-specific properties.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiToggleBuilder : UiSelectableBuilder<MgToggle>
    {
        [Inject]
        public UiToggleBuilder()
        {
        }

        public static class PropertyNames
        {
            public const string Check = "Check";
            public const string Multi = "Multi";
            public const string Uncheck = "Uncheck";
            public const string IsOn = "IsOn";
            public const string ToggleTransition = "ToggleTransition";
            public const string CheckTransition = "CheckTransition";
            public const string DashTransition = "DashTransition";
            public const string UncheckTransition = "UncheckTransition";
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.Check);
            properties.Add(PropertyNames.Multi);
            properties.Add(PropertyNames.Uncheck);

            properties.Add(PropertyNames.IsOn);
            properties.Add(PropertyNames.ToggleTransition);
        }

        protected override void InitProperties(MgToggle control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            base.InitProperties(control, info, rootKeyPair, objectRegistry);

            control.isOn = false;
            control.toggleTransition = MgToggle.ToggleTransition.Fade;
        }

        protected override void ApplyProperties(MgToggle control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            // These three lists are assigned on every build, replacing whatever the control held,
            // with the result of TryGetProperties for each name.
            control.checks = info.TryGetProperties<MgGraphic>(PropertyNames.Check);
            control.dashes = info.TryGetProperties<MgGraphic>(PropertyNames.Multi);
            control.unchecks = info.TryGetProperties<MgGraphic>(PropertyNames.Uncheck);

            info.ApplyProperty<bool>(PropertyNames.IsOn, value => control.isOn = value);
            info.ApplyProperty<MgToggle.ToggleTransition>(PropertyNames.ToggleTransition, value => control.toggleTransition = value);

            // Each colour block is only assigned when present, so an absent one leaves the
            // control's existing colours in place.
            var checkTransition = info.TryGetPropertyNullable<MgColorBlock>(PropertyNames.CheckTransition);
            if (checkTransition.HasValue)
            {
                control.checkColors = checkTransition;
            }

            var dashTransition = info.TryGetPropertyNullable<MgColorBlock>(PropertyNames.DashTransition);
            if (dashTransition.HasValue)
            {
                control.dashColors = dashTransition;
            }

            var uncheckTransition = info.TryGetPropertyNullable<MgColorBlock>(PropertyNames.UncheckTransition);
            if (uncheckTransition.HasValue)
            {
                control.uncheckColors = uncheckTransition;
            }

            // Runs after the toggle-specific properties, the reverse of InitProperties, where the
            // base call comes first.
            base.ApplyProperties(control, info, rootKeyPair, objectRegistry);
        }
    }
}
