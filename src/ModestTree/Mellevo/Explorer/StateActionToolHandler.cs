/*
 * Turns the active state's tool actions into buttons on a state tool. Each time StateManager
 * reports a new active state, OnStateChanged rebuilds the option list and skips actions without an
 * action type; a button click forwards the action's ids to MenuActionHandler. Custom icons load
 * asynchronously through IAssetManager. Their handles are cached by file id until Dispose, while
 * the load subscriptions last only until the next state change. The tool is visible only while it
 * has options.
 */
using UnityEngine;
using Zenject;
using System.Collections.Generic;
using ModestTree.Util;
using System;
using ModestTree.Mellevo;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class StateActionToolHandler : Tool, IInitializable
    {
        private readonly MenuActionHandler _menuActionHandler;
        private readonly IAssetManager _assetManager;
        private readonly StateManager _stateManager;

        /// <summary>
        /// Holds one handle per icon file id, added in LoadIcon and released only in Dispose, so
        /// returning to an earlier state reuses a handle instead of loading again.
        /// </summary>
        private readonly Dictionary<Guid, AssetHandle<Sprite>> _iconAssetHandles = new Dictionary<Guid, AssetHandle<Sprite>>();

        // if it has the scope of an interaction, NOT the full duration of the button being available in the tool options
        private readonly CompositeDisposable _currentStateSubscriptions = new CompositeDisposable();

        public StateActionToolHandler(
            MenuActionHandler menuActionHandler,
            IAssetManager assetManager,
            StateManager stateManager)
        {
            _menuActionHandler = menuActionHandler;
            _assetManager = assetManager;
            _stateManager = stateManager;
        }

        [Inject]
        public void Initialize()
        {
            Type = ToolType.StateTool;
            Icon = GetIcon("ScreenshotPlayerUiIcon");
            UiVisibilityKey = null;
            _stateManager.ActiveStateChangedStream
                .Subscribe(OnStateChanged)
                .AddTo(this);
        }

        public override void Dispose()
        {
            foreach (var assetHandle in _iconAssetHandles.Values)
            {
                assetHandle.Dispose();
            }
            // Disposing the composite also ends any icon load subscription still pending, so no
            // icon callback runs after disposal.
            _currentStateSubscriptions.Dispose();
            _iconAssetHandles.Clear();
            base.Dispose();
        }

        private void OnStateChanged()
        {
            // Clear disposes the icon subscriptions made for the previous state, so an icon that
            // finishes loading late is not written onto an option that is no longer shown.
            _currentStateSubscriptions.Clear();

            var activeState = _stateManager.CachedActiveState;
            var toolOptions = new List<ToolOption>();

            if (activeState.ToolActions == null)
            {
                // The empty list is still set, which replaces the previous state's buttons;
                // IsVisible then finds no options.
                SetToolOptions(toolOptions);
                return;
            }

            foreach (var toolAction in activeState.ToolActions)
            {
                if (toolAction.ActionData == null || toolAction.ActionData.ActionType == ActionData.ActionTypes.None)
                {
                    continue;
                }

                var toolOption = new ToolOption();

                // load icon for speciific action, otherwise use default icon
                if (toolAction.IconSettings != null && toolAction.IconSettings.FileId.HasValue && toolAction.IconSettings.FileId.Value != Guid.Empty)
                {
                    // Icon is left unset here and is filled in by OnIconLoaded once the sprite
                    // arrives.
                    LoadIcon(toolAction.IconSettings.FileId.Value, toolOption);
                }
                else
                {
                    toolOption.Icon = GetIcon("ScreenshotPlayerUiIcon");
                }

                toolOption.SelectionGroup = 0;
                toolOption.LabelText = toolAction.ActionData.Label;
                // The lambda captures this iteration's toolAction; since C# 5 each foreach
                // iteration has its own variable, so every button triggers its own action.
                toolOption.ClickAction = () =>
                {
                    ActivateTool(toolAction.Id, toolAction.ActionData);
                };
                toolOptions.Add(toolOption);
            }

            SetToolOptions(toolOptions);
        }

        private void LoadIcon(Guid iconId, ToolOption toolOption)
        {
            // A null result from the one-argument TryGetValue is treated as not cached; only then
            // is a load started and its handle stored.
            var assetHandle = _iconAssetHandles.TryGetValue(iconId);

            if (assetHandle == null)
            {
                assetHandle = _assetManager.Load<Sprite>(iconId);
                _iconAssetHandles[iconId] = assetHandle;
            }

            // Both subscriptions go into _currentStateSubscriptions, so they end at the next state
            // change while the handle stays cached. Two actions with the same icon id share one
            // handle, and each subscribes to it.
            assetHandle.LoadContentStream
                .Subscribe(icon => OnIconLoaded(icon, toolOption))
                .AddTo(_currentStateSubscriptions);

            assetHandle.LoadExceptionStream
                .Subscribe(ex =>
                {
                    Log.Error($"failed to load icon for '{toolOption.LabelText}' from asset key {iconId}");
                })
                .AddTo(_currentStateSubscriptions);
        }

        private void OnIconLoaded(Sprite sprite, ToolOption tool)
        {
            // A null sprite leaves whatever icon the option already has.
            if (sprite == null || tool == null)
            {
                return;
            }

            tool.Icon = sprite;
        }

        private void ActivateTool(Guid toolId, ActionData data)
        {
            // Only the tool action's id and the id of its action data are passed on.
            _menuActionHandler.TriggerActionFromStateTool(toolId, data.Id);
        }

        public override bool IsVisible()
        {
            return ToolOptionsModels.Count > 0;
        }

        public override void OnSelected()
        {
        }

        public override void OnDeselected()
        {
        }
    }
}
