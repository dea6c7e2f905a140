using ModestTree.Dalrelor;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// Sits on the root of a dialog button prefab.
    /// </summary>
    public class DialogOptionView : MonoBehaviour
    {
        public MgButton Button;
        public MgText Label;
        public Image OutlineImage;
    }
}
