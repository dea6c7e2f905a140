/*
 * Lets the user hide and show scene objects by clicking them. While the tool is enabled, a click
 * on an interactable object flips that object's visibility through StateManager.ApplyChange and
 * pushes its id onto an undo stack. The Undo option pops the latest id and makes that object
 * visible. The Show All option sends a single visible change with Pid.Empty as the id.
 */
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;
using System;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    public class VisibilityToolHandler : ObjectInteractionTool, IInitializable
    {
        private readonly ProductSceneSettings _productSceneSettings;
        private readonly StateManager _stateManager;

        /// <summary>
        /// Ids are kept in click order with the latest on top. The stack is never cleared, and Show
        /// All leaves it untouched, so after Show All an undo still pops ids recorded earlier.
        /// </summary>
        private readonly Stack<Pid> _objectHideUndoIdStack = new Stack<Pid>();

        private ToolOption _undoOption;
        private ToolOption _showAllOption;

        public VisibilityToolHandler(
            ProductSceneSettings productSceneSettings,
            StateManager stateManager)
        {
            _productSceneSettings = productSceneSettings;
            _stateManager = stateManager;
        }

        public void Initialize()
        {
            Type = ToolType.Visibility;
            RequiresFreeplayMode = RequiredFreeplayMode.Any;
            InteractionTypes = ObjectInteractions.Click;
            Icon = GetIcon("VisibilityToolIcon");
            UiVisibilityKey = "Tools.Visibility";
            CreateOptions();
            SetupObjectInteractions();
            SetupObjectInteractivity();
        }

        void CreateOptions()
        {
            _undoOption = new ToolOption();
            _undoOption.Icon = GetIcon("UndoToolIcon");
            _undoOption.SelectionGroup = -1;
            _undoOption.LabelText = "Undo";
            _undoOption.ClickAction = UndoVisibility;

            _showAllOption = new ToolOption();
            _showAllOption.Icon = GetIcon("VisibilityToolIcon");
            _showAllOption.SelectionGroup = -1;
            _showAllOption.LabelText = "Show All";
            _showAllOption.ClickAction = ShowAll;

            var toolOptions = new List<ToolOption>();
            toolOptions.Add(_undoOption);
            toolOptions.Add(_showAllOption);

            SetToolOptions(toolOptions);
        }

        void ToggleSceneObjectVisibility (Pid id)
        {
            var data = new SceneObjectChangeData();
            var objectView = _sceneManager.GetSceneObjectView(id);

            // The id is pushed on every toggle, whether the click hides the object or shows it;
            // the new value is the inverse of what the view shows now.
            _objectHideUndoIdStack.Push(id);

            data.Id = id;
            data.IsVisible = !objectView.IsVisible;

            _stateManager.ApplyChange(data, true);
        }

        void UndoVisibility()
        {
            // With nothing recorded, Undo does nothing.
            if (_objectHideUndoIdStack.Count <= 0)
            {
                return;
            }

            // Undo sets the popped object visible rather than inverting the recorded toggle. For
            // example, hiding A and then showing A pushes A twice, and each of the next two undos
            // sets A visible.
            var data = new SceneObjectChangeData()
            {
                Id = _objectHideUndoIdStack.Pop(),
                IsVisible = true,
            };

            _stateManager.ApplyChange(data, true);
        }
        void ShowAll()
        {
            var data = new SceneObjectChangeData()
            {
                Id = Pid.Empty,
                IsVisible = true,
            };

            _stateManager.ApplyChange(data, true);
        }

        protected override void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            // Clicks are ignored while the tool is disabled, and clicks on objects that are not
            // interactable are skipped.
            if (!_isEnabled)
            {
                return;
            }

            if (args.Sender.IsInteractable)
            {
                ToggleSceneObjectVisibility(args.Sender.Id);
            }
        }
    }
}
