/*
 * Overrides how VRTK tooltips find the controller part to anchor to. A transform that is already
 * set wins. Otherwise, when the controller's model alias is active in the hierarchy, the element
 * path comes from the SDK bridge for that hand and is looked up under the alias. For one device
 * model, detected from XRDevice.model, several elements are mapped to fixed child paths ending in
 * attach. A missing or inactive alias gives null.
 */
using ModestTree;
using UnityEngine;
using VRTK;

namespace ModestTree.Mellevo
{
    public class VrToolTip : VRTK_ControllerTooltips
    {
        #region Parent Override Methods
        protected override Transform GetTransform(Transform setTransform, SDK_BaseController.ControllerElements findElement)
        {
            var foundTransform = default(Transform);
            if (setTransform != null)
            {
                foundTransform = setTransform;
            }
            else if (controllerEvents != null)
            {
                var aliasController = VRTK_DeviceFinder.GetModelAliasController(controllerEvents.gameObject);
                if (aliasController != null && aliasController.activeInHierarchy)
                {
                    var controllerHand = VRTK_DeviceFinder.GetControllerHand(controllerEvents.gameObject);
                    var elementPath = VRTK_SDK_Bridge.GetControllerElementPath(findElement, controllerHand, true);

                    // Elements not listed in the switch keep the path given by the SDK bridge.
                    if(UnityEngine.XR.XRDevice.model.CaseInsensitiveContains("Samsung"))
                    {
						switch(findElement)
						{
                            case SDK_BaseController.ControllerElements.Body:
                                elementPath = "body/attach"; 
								break;
							case SDK_BaseController.ControllerElements.ButtonTwo:
								elementPath = "button/attach";
                                break;
							case SDK_BaseController.ControllerElements.GripLeft:
							case SDK_BaseController.ControllerElements.GripRight:
								elementPath = "handgrip/attach";
                                break;
							case SDK_BaseController.ControllerElements.Touchpad:
								elementPath = "trackpad/attach";
                                break;
							case SDK_BaseController.ControllerElements.Trigger:
								elementPath = "trigger/attach";
                                break;
							case SDK_BaseController.ControllerElements.AttachPoint:
                                elementPath = "tip/attach";
                                break;
						}
                    }

                    // A null path gives null without a lookup; Find also returns null when no
                    // child matches the path.
                    foundTransform = (elementPath == null ? null : aliasController.transform.Find(elementPath));
                }
            }

            return foundTransform;
        }
        #endregion
    }
}
