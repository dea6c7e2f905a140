/*
 * Presents the right XR controller to Teak. The pose comes from the handler's right controller
 * root through the base class, while connection and trigger state are read from the handler's
 * right-hand reactive values on every access.
 */
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
	public class ExplorerTeakRightVrController : ExplorerTeakXrController
	{
		readonly ExplorerXrControllerHandler _controllerHandler;

		public ExplorerTeakRightVrController(ExplorerXrControllerHandler controllerHandler)
			: base(controllerHandler.RightControllerRoot)
		{
			_controllerHandler = controllerHandler;
		}

		public override bool IsConnected => _controllerHandler.IsRightControllerTracked.Value;
		public override bool IsTriggerDown => _controllerHandler.IsRightControllerTriggerDown.Value;
	}
}
