/*
 * Clears the overlay and highlight on an interactable scene object when it is clicked, by sending
 * a change through the state manager. Initialize registers Click as the only interaction before
 * setting up interactions and interactivity. Despite its name, ToggleSceneObjectClearEffect always
 * writes OverlayType None and IsHighlighted false, so a second click leaves the object cleared.
 */
using ModestTree;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ClearEffectToolHandler : ObjectInteractionTool, IInitializable
    {
        readonly ProductSceneSettings _productSceneSettings;
        readonly StateManager _stateManager;

        public ClearEffectToolHandler(ProductSceneSettings productSceneSettings, StateManager stateManager)
        {
            _productSceneSettings = productSceneSettings;
            _stateManager = stateManager;
        }


        public void Initialize()
        {
            Type = ToolType.ClearEffect;
            InteractionTypes = ObjectInteractions.Click;
            Icon = GetIcon("ClearEffectsToolIcon");
            UiVisibilityKey = "Tools.ClearEffects";
            RequiresFreeplayMode = RequiredFreeplayMode.Any;
            SetupObjectInteractions();
            SetupObjectInteractivity();
        }

        protected override void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            // Clicks that arrive while the tool is disabled are dropped before the object is
            // checked.
            if (!_isEnabled)
            {
                return;
            }

            if (args.Sender.IsInteractable)
            {
                ToggleSceneObjectClearEffect(args.Sender.Id);
            }
        }

        void ToggleSceneObjectClearEffect(Pid id)
        {
            // Id, OverlayType and IsHighlighted are set here, and this one change is applied to
            // the clicked object only.
            var data = new SceneObjectChangeData
            {
                Id = id,
                OverlayType = SceneObjectChangeData.OverlayTypes.None,
                IsHighlighted = false
            };
            _stateManager.ApplyChange(data);
        }
    }
}
