/*
 * Toggles a highlight flag on clicked interactable scene objects by sending a
 * SceneObjectChangeData through the StateManager, and offers a clear option that sends a change
 * with an empty id and highlighting off. Initialize sets the tool metadata, builds the option list
 * and then subscribes to object clicks through the base class. Clicks do nothing unless the tool
 * is currently selected.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Common;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class HighlightToolHandler : ObjectInteractionTool, IInitializable
    {
        private readonly ProductSceneSettings _productSceneSettings;
        private readonly StateManager _stateManager;

        private ToolOption _clearOption;

        public HighlightToolHandler(
            ProductSceneSettings productSceneSettings, StateManager stateManager)
        {
            _productSceneSettings = productSceneSettings;
            _stateManager = stateManager;
        }

        public void Initialize()
        {
            Type = ToolType.Highlight;
            RequiresFreeplayMode = RequiredFreeplayMode.Any;
            InteractionTypes = ObjectInteractions.Click;
            Icon = GetIcon("HighlightToolIcon");
            UiVisibilityKey = "Tools.Highlight";

            CreateOptions();
            // SetupObjectInteractions reads InteractionTypes, so InteractionTypes must be assigned
            // before this call; with only Click set, only mouse clicks are subscribed.
            SetupObjectInteractions();
            SetupObjectInteractivity();
        }

        private void CreateOptions()
        {
            _clearOption = new ToolOption();
            _clearOption.Icon = GetIcon("ClearEffectsToolIcon");
            // A negative group makes Tool.SelectOption return early, so this option never shows as
            // selected and acts as a plain button.
            _clearOption.SelectionGroup = -1;
            _clearOption.ClickAction = ClearEffect;

            var toolOptions = new List<ToolOption>()
            {
                _clearOption,
            };

            SetToolOptions(toolOptions);
        }

        private void ClearEffect()
        {
            var change = new SceneObjectChangeData()
            {
                Id = Pid.Empty,
                IsHighlighted = false,
            };

            _stateManager.ApplyChange(change);
        }

        protected override void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            if (!_isEnabled)
            {
                return;
            }

            if (args.Sender.IsInteractable)
            {
                ToggleSceneObjectHighlight(args.Sender);
            }
        }

        private void ToggleSceneObjectHighlight(SceneObjectView view)
        {
            // Clearing first leaves the clicked view as the only selected one.
            ClearSelection();

            view.IsSelected = true;
            SceneObjectChangeData change = new()
            {
                Id = view.Id,
                IsHighlighted = !view.IsHighlighted,
            };

            _stateManager.ApplyChange(change);
        }
    }
}
