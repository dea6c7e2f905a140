using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgToggle
        : IMgSelectable
        , IMgToggleBase
    {
        /// <summary>
        /// A third state, PartiallyChecked, sits beside plain on and off.
        /// </summary>
        MgToggleStates State { get; set; }

        // Use this to listen to changes - do not use
        // PointerClick / PointerDown / PointerDoubleClick / PointerUp
        UniRx.IObservableRx<ToggleValueChange> ValueChangeStream { get; }

        /// <summary>
        /// When false, a click leaves the toggle's state unchanged.
        /// </summary>
        bool ToggleOnClick { get; set; }
        IMgToggleGroup Group { get; set; }
    }
}
