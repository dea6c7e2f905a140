using System;
using ModestTree.Dalrelor.Unity;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// An Mgui scrollbar: every value change (by the user or by Set) comes as the ValueChanged
    /// event and on ValueChangeStream; SetValueWithoutNotify raises neither. The handle is never
    /// made smaller than MinimumSize.
    /// </summary>
    [AddComponentMenu("MGUI/Mg Scrollbar", 34)]
    [RequireComponent(typeof(RectTransform))]
    public class MgScrollbar : Scrollbar, IMgScrollbar
    {
        readonly Subject<float> _valueChangeStream = new Subject<float>();

        [SerializeField]
        float _minimumSize;

        public MgScrollbar()
        {
            onValueChanged.AddListener(OnValueChanged);
        }

        public event Action<float> ValueChanged = delegate { };

        public IObservableRx<float> ValueChangeStream => _valueChangeStream;

        public float Size
        {
            get => size;
            set => size = Mathf.Max(value, _minimumSize);
        }

        public float MinimumSize
        {
            get => _minimumSize;
            set => _minimumSize = value;
        }

        public RectTransform HandleRect
        {
            get => handleRect;
            set => handleRect = value;
        }

        public float Value
        {
            get => value;
            set => this.value = value;
        }

        public new void Set(float input, bool setByUser)
        {
            base.Set(input, true);
        }

        void OnValueChanged(float newValue)
        {
            ValueChanged(newValue);
            _valueChangeStream.OnNext(newValue);
        }
    }
}
