/*
 * Lets a presenter turn group teleport on by selecting this tool and choose the line, circle or
 * arc pattern. Selecting and deselecting the tool fire the enabled signal with true and false. The
 * pattern choice runs one way round: clicking an option only fires the type signal, and the
 * subscription made in Initialize selects the matching option when that signal arrives. The
 * highlighted option therefore shows the last type fired by any sender, not just the last click
 * here. Initialize makes the subscription before CreateOptions builds the options.
 */
using ModestTree.Util;
using Zenject;
using System;
using System.Collections.Generic;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Tool that turns group teleport on while selected and chooses the line, circle or arc
    /// pattern.
    /// </summary>
    public class GroupTeleportToolHandler : Tool, IInitializable
    {
        readonly GroupTeleportTypeSignal _groupTeleportTypeSignal;
        readonly GroupTeleportEnabledSignal _groupTeleportEnabledSignal;

        ToolOption _lineOption;
        ToolOption _circleOption;
        ToolOption _arcOption;

        public GroupTeleportToolHandler(
            GroupTeleportTypeSignal groupTeleportTypeSignal,
            GroupTeleportEnabledSignal groupTeleportEnabledSignal)
        {
            _groupTeleportTypeSignal = groupTeleportTypeSignal;
            _groupTeleportEnabledSignal = groupTeleportEnabledSignal;
        }

        [Inject]
        public void Initialize()
        {
            Type = ToolType.GroupTeleport;
            Icon = GetIcon("ForceTeleportToolIcon");
            UiVisibilityKey = "Tools.GroupTeleport";
            // Both masks name the same three scene states, so the tool is never shown without also
            // being usable.
            VisibleToolStates = ToolSceneState.Presenter | ToolSceneState.Multiplayer | ToolSceneState.ArTracking;
            EnabledToolStates = ToolSceneState.Presenter | ToolSceneState.Multiplayer | ToolSceneState.ArTracking;

            // The selected option follows the type signal, so a type set elsewhere also updates
            // the options.
            _groupTeleportTypeSignal.AsObservable
                .Subscribe(OnTeleportTypeChanged)
                .AddTo(this);

            CreateOptions();
        }

        void CreateOptions()
        {
            _lineOption = new ToolOption();
            _lineOption.Icon = GetIcon("BeaconToolLineIcon");
            // All three options share group 0, so selecting one pattern deselects the others.
            _lineOption.SelectionGroup = 0;
            _lineOption.ClickAction = SetTeleportTypeLine;

            _circleOption = new ToolOption();
            _circleOption.Icon = GetIcon("BeaconToolCircleIcon");
            _circleOption.SelectionGroup = 0;
            _circleOption.ClickAction = SetTeleportTypeCircle;

            _arcOption = new ToolOption();
            _arcOption.Icon = GetIcon("BeaconToolArcIcon");
            _arcOption.SelectionGroup = 0;
            _arcOption.ClickAction = SetTeleportTypeArc;

            SetToolOptions(new List<ToolOption> { _lineOption, _circleOption, _arcOption });
            // Line is selected at start, before any type signal has been received.
            SelectOption(_lineOption);
        }

        void OnTeleportTypeChanged(GroupTeleportClientHandler.TeleportPatterns type)
        {
            // A pattern other than these three leaves the current option selection as it is.
            switch (type)
            {
                case GroupTeleportClientHandler.TeleportPatterns.Line:
                    SelectOption(_lineOption);
                    break;
                case GroupTeleportClientHandler.TeleportPatterns.Circle:
                    SelectOption(_circleOption);
                    break;
                case GroupTeleportClientHandler.TeleportPatterns.Arc:
                    SelectOption(_arcOption);
                    break;
            }
        }

        void SetTeleportTypeLine()
        {
            SetTeleportType(GroupTeleportClientHandler.TeleportPatterns.Line);
        }

        void SetTeleportTypeCircle()
        {
            SetTeleportType(GroupTeleportClientHandler.TeleportPatterns.Circle);
        }

        void SetTeleportTypeArc()
        {
            SetTeleportType(GroupTeleportClientHandler.TeleportPatterns.Arc);
        }

        /// <summary>
        /// Clicking only fires the signal; the option is selected when OnTeleportTypeChanged
        /// receives it.
        /// </summary>
        void SetTeleportType(GroupTeleportClientHandler.TeleportPatterns type)
        {
            // Nothing is selected here; if no type signal comes back, the option highlight stays
            // on the previous pattern.
            _groupTeleportTypeSignal.Fire(type);
        }

        public override void OnSelected()
        {
            // Group teleport is on only between this tool's selection and its deselection.
            _groupTeleportEnabledSignal.Fire(true);
        }

        public override void OnDeselected()
        {
            _groupTeleportEnabledSignal.Fire(false);
        }
    }
}
