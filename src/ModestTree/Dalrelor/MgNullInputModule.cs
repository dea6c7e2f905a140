/*
 * Input module that handles no input per update and only restores the selection when activated.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    public class MgNullInputModule : BaseInputModule
    {
        public override void Process()
        {
        }

        public override void ActivateModule()
        {
            // Get the current or first selected GameObject
            base.ActivateModule();
            
            var objectToSelect = base.eventSystem.currentSelectedGameObject;
            if (objectToSelect == null)
                objectToSelect = base.eventSystem.firstSelectedGameObject;
            
            // reselect the current or default GameObject
            base.eventSystem.SetSelectedGameObject(objectToSelect, GetBaseEventData());
        }
    }
}
