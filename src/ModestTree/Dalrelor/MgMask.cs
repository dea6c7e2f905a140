using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Clips the children of its object to the graphic on it; the graphic itself is drawn only
    /// while showMaskGraphic is set.
    /// </summary>
    public class MgMask : UIBehaviour
    {
        [SerializeField]
        bool _showMaskGraphic = true;

        public bool showMaskGraphic
        {
            get => _showMaskGraphic;
            set => _showMaskGraphic = value;
        }
    }
}
