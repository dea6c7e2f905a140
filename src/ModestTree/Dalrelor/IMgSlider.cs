/*
 * A selectable slider with a value range, a normalized value, fill and handle rects, a direction,
 * and observable streams for value changes and the modified state.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public interface IMgSlider
        : IMgSelectable
    {
        float Value { get; set; }
        float MinValue { get; set; }
        float MaxValue { get; set; }
        float NormalizedValue { get; set; }

        RectTransform FillRect { get; set; }
        RectTransform HandleRect { get; set; }

        UniRx.IObservableRx<float> ValueChangeStream { get; }
        /// <summary>
        /// As a reactive property it exposes a current Value as well as the stream of later
        /// changes.
        /// </summary>
        UniRx.IReadOnlyReactiveProperty<bool> ModifiedStream { get; }

        void SetDirection(
            MgSliderDirection direction, bool includeRectLayouts);

        /// <summary>
        /// sendCallback defaults to true, so Set(x) behaves the same as Set(x, true).
        /// </summary>
        void Set(float input, bool sendCallback = true);
    }
}
