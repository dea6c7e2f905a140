/*
 * A selectable scrollbar with a handle size and its minimum, a value and a direction. Value
 * changes can be observed both as a UniRx stream and as a plain C# event.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    public interface IMgScrollbar
        : IMgSelectable
    {
        float Size { get; set; }
        float MinimumSize { get; set; }

        RectTransform HandleRect { get; set; }

        float Value { get; set; }

        UniRx.IObservableRx<float> ValueChangeStream { get; }
        event System.Action<float> ValueChanged;

        void SetDirection(Unity.Scrollbar.Direction direction,
            bool includeRectLayouts);

        /// <summary>
        /// The setByUser flag lets the caller say whether it counts this change as made by the
        /// user.
        /// </summary>
        void Set(float input, bool setByUser);

        void SetValueWithoutNotify(float input);
    }
}
