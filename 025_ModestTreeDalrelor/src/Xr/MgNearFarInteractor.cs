using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace ModestTree.Dalrelor.Xr
{
    /// <summary>
    /// A controller's near-far interactor as Mgui's input sees it: its pointer id is the one whose
    /// raycast hits IMgInputManager.GetAllRaycastHits returns for this interactor.
    /// </summary>
    public class MgNearFarInteractor : NearFarInteractor
    {
        /// <summary>
        /// -1, the default pointer, until an input module gives the interactor a pointer of its own.
        /// </summary>
        [SerializeField]
        int _pointerId = -1;

        public int GetPointerId()
        {
            return _pointerId;
        }
    }
}
