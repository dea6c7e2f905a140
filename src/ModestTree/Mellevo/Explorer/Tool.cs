/*
 * Base for sidebar tools. It holds tool metadata (type, icon, visibility key and the scene states
 * in which the tool is shown or enabled) and the tool's option list. SetToolOptions wraps each
 * option in a ToolOptionModel. SelectOption and UnselectOption keep at most one selected option
 * per non-negative SelectionGroup in SelectedOptions, while the selected flag itself lives on each
 * ToolOption. Subclasses supply OnSelected and OnDeselected.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public abstract class Tool : DisposableCollectorBase, ITool
    {
        [Inject(Id = "ToolListIconFactory")]
        protected readonly IUiFactory _iconFactory;

        public System.Action Action;

        public enum RequiredFreeplayMode
        {
            None,
            Any,
            Custom
        }

        /// <summary>
        /// Defines when the tool is visible in the sidebar
        /// </summary>
        [System.Flags]
        public enum ToolSceneState
        {
            None        = 0,
            Presenter   = (1 << 0),
            Observer    = (1 << 1),
            SinglePlayer= (1 << 2),
            Multiplayer = (1 << 3),
            ArTracking  = (1 << 4),
            ArSearching = (1 << 5),
            All = Presenter | Observer | SinglePlayer | Multiplayer | ArTracking | ArSearching,
            /// <summary>
            /// Default leaves out Observer and ArSearching. VisibleToolStates starts at Default and
            /// EnabledToolStates at All unless a subclass changes them.
            /// </summary>
            Default = Presenter | SinglePlayer | Multiplayer | ArTracking
        }

        public enum ToolType
        {
            None,
            Interact,
            Grab,
            Draw,
            Beacon,
            GroupTeleport,
            LaserPointer,
            Highlight,
            XRay,
            Color,
            Glow,
            ClearEffect,
            Visibility,
            Screenshot,
            StateTool,
        }

        public static ToolType DefaultTool = ToolType.Interact;

        public ToolType Type { get; protected set; }
        public Sprite Icon { get; protected set; }
        public List<ToolList.ToolOptionModel> ToolOptionsModels { get; } = new();
        /// <summary>
        /// Keyed by SelectionGroup; a value can be null after UnselectOption.
        /// </summary>
        public Dictionary<int, ToolOption> SelectedOptions { get; } = new();
        public string UiVisibilityKey { get; protected set; }
        public RequiredFreeplayMode RequiresFreeplayMode { get; protected set; }
        public ToolSceneState VisibleToolStates { get; protected set; } = ToolSceneState.Default;
        public ToolSceneState EnabledToolStates { get; protected set; } = ToolSceneState.All;

        public abstract void OnSelected();
        public abstract void OnDeselected();

        public string ToolName => GetToolName();

        public bool IsOptionSelected(ToolOption toolOption)
        {
            // Reads the flag on the option itself, not SelectedOptions, so the answer does not
            // depend on this tool using the option.
            return toolOption.IsSelected;
        }

        /// <summary>
        /// Compares option references across the current models one by one; null gives false.
        /// </summary>
        public bool DoesToolUseOption(ToolOption toolOption)
        {
            if (toolOption == null)
            {
                return false;
            }

            foreach (var toolOptionModel in ToolOptionsModels)
            {
                if (toolOptionModel.ToolOption == toolOption)
                {
                    return true;
                }
            }

            return false;
        }

        public void SelectOption(ToolOption toolOption)
        {
            Assert.That(DoesToolUseOption(toolOption), "tool option not valid for this tool");

            // Options with a negative group are never marked selected and act as buttons, like the
            // Highlight tool's clear option.
            if (toolOption.SelectionGroup < 0)
            {
                // Always toggle
                return;
            }

            var previousSelectedOption = SelectedOptions.TryGetValue(toolOption.SelectionGroup);

            // Keeps one selection per group. Example: if B is selected in group 0, selecting A in
            // group 0 unselects B and stores A under key 0.
            if (previousSelectedOption != null)
            {
                previousSelectedOption.IsSelected = false;
            }

            toolOption.IsSelected = true;
            SelectedOptions[toolOption.SelectionGroup] = toolOption;
        }

        public void UnselectOption(ToolOption toolOption)
        {
            // Negative-group options are never recorded, so unselecting one is rejected.
            Assert.That(toolOption.SelectionGroup >= 0, "Cannot unselect a tool that can't be selected in the first place!");

            // The group slot is cleared only if this option is the one recorded there, but the
            // option's own flag is always cleared.
            if (SelectedOptions.TryGetValue(toolOption.SelectionGroup) == toolOption)
            {
                SelectedOptions[toolOption.SelectionGroup] = null;
            }

            toolOption.IsSelected = false;
        }

        public void SetToolOptions(List<ToolOption> newToolOptionList)
        {
            // Replaces the model list, but SelectedOptions is not touched, so entries for earlier
            // options stay.
            ToolOptionsModels.Clear();
            foreach (var toolOption in newToolOptionList)
            {
                ToolOptionsModels.Add(new ToolList.ToolOptionModel(toolOption));
            }
        }

        public string GetToolName()
        {
            // Enum names made of several words get readable names. The rest use the enum name as
            // it is; for example, StateTool stays "StateTool".
            switch (Type)
            {
                case ToolType.GroupTeleport:
                    return "Group Teleport";
                case ToolType.LaserPointer:
                    return "Laser Pointer";
                case ToolType.ClearEffect:
                    return "Clear Effect";
                case ToolType.XRay:
                    return "X-Ray";
                default:
                    return Type.ToString();
            }
        }

        public Sprite GetIcon(string id)
        {
            // Loads the sprite by id from the injected factory, so it only works after injection.
            return _iconFactory.GetAsset<Sprite>(id);
        }

        public virtual bool IsVisible()
        {
            return true;
        }
    }
}
