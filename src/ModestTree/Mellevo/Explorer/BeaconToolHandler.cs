/*
 * Turns the beacon tool into signals. Selecting the tool fires the place-beacon signal with true,
 * and deselecting fires it with false. Of its two options, the lights option toggles its own
 * selection and fires the new state on the lights signal. The remove option fires the remove
 * signal on each click. Initialize sets the tool's identity and scene states, then builds the
 * options.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class BeaconToolHandler : Tool, IInitializable
    {
        readonly PlaceBeaconEnabledSignal _placeBeaconEnabledSignal;
        readonly BeaconLightsEnabledSignal _beaconLightsEnabledSignal;
        readonly RemoveBeaconSignal _removeBeaconSignal;

        ToolOption _lightsOption;
        ToolOption _removeOption;

        public BeaconToolHandler(
            PlaceBeaconEnabledSignal placeBeaconEnabledSignal,
            BeaconLightsEnabledSignal beaconLightsEnabledSignal,
            RemoveBeaconSignal removeBeaconSignal)
        {
            _placeBeaconEnabledSignal = placeBeaconEnabledSignal;
            _beaconLightsEnabledSignal = beaconLightsEnabledSignal;
            _removeBeaconSignal = removeBeaconSignal;
        }

        [Inject]
        public void Initialize()
        {
            Type = ToolType.Beacon;
            Icon = GetIcon("BeaconToolIcon");
            UiVisibilityKey = "Tools.Beacon";
            // Visible and enabled states are the same three flags combined with bitwise OR, so the
            // tool is usable wherever it is shown.
            VisibleToolStates = ToolSceneState.Presenter | ToolSceneState.Multiplayer | ToolSceneState.ArTracking;
            EnabledToolStates = ToolSceneState.Presenter | ToolSceneState.Multiplayer | ToolSceneState.ArTracking;
            CreateOptions();
        }

        void CreateOptions()
        {
            _lightsOption = new ToolOption();
            _lightsOption.Icon = GetIcon("BeaconToolHighlightIcon");
            _lightsOption.SelectionGroup = 0;
            _lightsOption.ClickAction = ToggleBeaconLight;

            _removeOption = new ToolOption();
            _removeOption.Icon = GetIcon("DeleteIcon");
            // The remove option uses group -1, like the clear and focal point options in the other
            // tools, and its handler never selects it.
            _removeOption.SelectionGroup = -1;
            _removeOption.ClickAction = RemoveBeacon;

            // The list order is remove, then lights, and this is the order handed to
            // SetToolOptions.
            SetToolOptions(new List<ToolOption> { _removeOption, _lightsOption });
        }

        void ToggleBeaconLight()
        {
            // The option's selection state is the only record of whether lights are on. From
            // unselected, a click selects the option and fires true; the next click unselects it
            // and fires false.
            if (IsOptionSelected(_lightsOption))
            {
                UnselectOption(_lightsOption);
                _beaconLightsEnabledSignal.Fire(false);
            }
            else
            {
                SelectOption(_lightsOption);
                _beaconLightsEnabledSignal.Fire(true);
            }
        }

        void RemoveBeacon()
        {
            _removeBeaconSignal.Fire();
        }

        public override void OnSelected()
        {
            _placeBeaconEnabledSignal.Fire(true);
        }

        public override void OnDeselected()
        {
            _placeBeaconEnabledSignal.Fire(false);
        }
    }
}
