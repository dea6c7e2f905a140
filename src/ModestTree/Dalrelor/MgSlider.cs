/*
 * Wraps a slider base class so that its value changes and its user-modified flag reach subscribers
 * as UniRx streams. OnEnable hooks the base onValueChanged and onUserModified events to private
 * handlers, which push into a Subject and a ReactiveProperty. OnDisable unhooks them, so nothing
 * is emitted while the component is disabled. The other members forward to base members, hiding
 * them with new where names clash, and convert the direction enum by a cast.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using Zenject;
using UniRx;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Mg Slider", 33)]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(MgUnityInputDispatcher))]
    public class MgSlider : Slider, IMgSlider
    {
        public IObservableRx<float> ValueChangeStream
        {
            get { return _valueChangeStream; }
        }
        public IReadOnlyReactiveProperty<bool> ModifiedStream
        {
            get { return _modifiedStream; }
        }
        /// <summary>
        /// The Subject emits on every value change, including repeats of the same value.
        /// </summary>
        private readonly Subject<float> _valueChangeStream = new Subject<float>();
        /// <summary>
        /// Starts false, and notifies subscribers only when the stored flag actually changes.
        /// </summary>
        private readonly ReactiveProperty<bool> _modifiedStream = new ReactiveProperty<bool>();
        
        public void Set(float value, bool sendCallback = true)
        {
            base.Set(value, sendCallback);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Paired with the removals in OnDisable, so re-enabling the component does not
            // register the handlers twice.
            onValueChanged.AddListener(OnValueChanged);
            onUserModified.AddListener(OnUserModified);
        }
        protected override void OnDisable()
        {
            base.OnDisable();
            onValueChanged.RemoveListener(OnValueChanged);
            onUserModified.RemoveListener(OnUserModified);
        }

        private void OnValueChanged(float value)
        {
            _valueChangeStream?.OnNext(value);
        }

        private void OnUserModified(bool value)
        {
            if (_modifiedStream == null)
            {
                return;
            }

            _modifiedStream.Value = value;
        }

        public void SetDirection(MgSliderDirection direction, bool includeRectLayouts)
        {
            base.SetDirection(GetDirectionFromSliderDirection(direction),  includeRectLayouts);
        }

        private Slider.Direction GetDirectionFromSliderDirection(MgSliderDirection direction)
        {
            // The cast maps by underlying number, so each MgSliderDirection member must share its
            // numeric value with the matching Slider.Direction member; a member with value 2
            // becomes Slider.Direction value 2.
            return (Slider.Direction) direction;
        }

        /// <summary>
        /// Exposes the base value under this name, and new hides any inherited member called Value,
        /// so reads and writes go straight to the base member.
        /// </summary>
        public new float Value
        {
            get { { return value; } }
            set { this.value = value; }
        }
        public new float MinValue
        {
            get { { return minValue; } }
            set { minValue = value; }
        }
        public new float MaxValue
        {
            get { { return maxValue; } }
            set { maxValue = value; }
        }

        public float NormalizedValue
        {
            get { { return normalizedValue; } }
            set { normalizedValue = value; }
        }
        public new RectTransform FillRect
        {
            get { { return fillRect; } }
            set { fillRect = value; }
        }
        public new RectTransform HandleRect
        {
            get { { return handleRect; } }
            set { handleRect = value; }
        }
    }
}
