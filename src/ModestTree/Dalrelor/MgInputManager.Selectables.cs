using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public partial class MgInputManager
    {
        /// <summary>
        /// A control built on the engine's selectables (an input field, a button) takes focus as
        /// the engine's selection; any other control goes through the focus chain.
        /// </summary>
        public void SetFocus(IMgControlBase focusedControl)
        {
            if (focusedControl is IMgControl control)
            {
                SetFocus(control);
                return;
            }

            // Mgui's controls build on the program's own copy of the engine's selectable.
            if (focusedControl is ModestTree.Dalrelor.Unity.Selectable mguiSelectable)
            {
                mguiSelectable.Select();
                return;
            }

            ((Selectable)focusedControl).Select();
        }
    }
}
