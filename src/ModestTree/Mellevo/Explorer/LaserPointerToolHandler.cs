/*
 * Points the user's laser at a clicked interactable object through LaserPointerManager, or clears
 * the target when that object is already being lasered. Deselecting the tool clears the target as
 * well.
 */
using ModestTree.Util;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class LaserPointerToolHandler : ObjectInteractionTool, IInitializable
    {
        private readonly LaserPointerManager _laserPointerManager;

        /// <summary>
        /// Mirrors the base flag, which is true only between OnSelected and OnDeselected.
        /// </summary>
        public bool IsEnabled => _isEnabled;

        public LaserPointerToolHandler(LaserPointerManager laserPointerManager)
        {
            _laserPointerManager = laserPointerManager;
        }

        public void Initialize()
        {
            Type = ToolType.LaserPointer;
            VisibleToolStates = ToolSceneState.Presenter | ToolSceneState.Observer | ToolSceneState.SinglePlayer | ToolSceneState.Multiplayer  | ToolSceneState.ArTracking;
            InteractionTypes = ObjectInteractions.Click;
            Icon = GetIcon("LaserPointerToolIcon");
            UiVisibilityKey = "Tools.LaserPointer";

            SetupObjectInteractions();
            SetupObjectInteractivity();
        }

        protected override void OnMouseClick(SceneManager.SceneObjectHandlerArgs<IMgPointerClickArgs> args)
        {
            if (args.Args.TargetControl == null || !_isEnabled)
            {
                return;
            }

            if (args.Sender.IsInteractable)
            {
                ApplyLaserToObject(args.Sender);
            }
        }

        private void ApplyLaserToObject(SceneObjectView? sceneObject)
        {
            // A null object (passed by OnDeselected) or an object the manager reports as already
            // lasered sets the target to Pid.Empty. Clicking the same object twice therefore turns
            // the laser on and then off.
            if (sceneObject == null || _laserPointerManager.IsUserLaseringObject(sceneObject.Id))
            {
                _laserPointerManager.SetLaserTarget(Pid.Empty);
            }
            else
            {
                _laserPointerManager.SetLaserTarget(sceneObject.Id);
                // Selection is cleared only when a new target is set, not when the laser is
                // removed.
                ClearSelection();
            }
        }

        public override void OnDeselected()
        {
            base.OnDeselected();

            // Remove laser on tool deselect
            ApplyLaserToObject(null);
        }
    }
}
