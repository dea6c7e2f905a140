/*
 * Presents the left XR controller to Teak. The pose comes from the handler's left controller root
 * through the base class, while connection and trigger state are read from the handler's left-hand
 * reactive values on every access.
 */
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
	public class ExplorerTeakLeftVrController : ExplorerTeakXrController
	{
		readonly ExplorerXrControllerHandler _controllerHandler;

		public ExplorerTeakLeftVrController(ExplorerXrControllerHandler controllerHandler)
			: base(controllerHandler.LeftControllerRoot)
		{
			_controllerHandler = controllerHandler;
		}

		public override bool IsConnected => _controllerHandler.IsLeftControllerTracked.Value;
		public override bool IsTriggerDown => _controllerHandler.IsLeftControllerTriggerDown.Value;
	}
}
