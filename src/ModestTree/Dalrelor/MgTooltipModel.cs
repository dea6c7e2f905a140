/*
 * Holds tooltip text, alpha and screen position as reactive properties, starting at an empty
 * string, full opacity and zero. ChangedStream merges the three into a value-less stream, and each
 * read builds a new merged observable. Setting a property to its current value does not notify, so
 * repeated per-frame writes count only when a value changes.
 */
using System;
using UniRx;
using Zenject;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgTooltipModel
    {
        readonly ReactiveProperty<Vector2> _screenPosition
            = new ReactiveProperty<Vector2>();

        readonly ReactiveProperty<String> _text
            = new ReactiveProperty<String>("");

        readonly ReactiveProperty<float> _alpha
            = new ReactiveProperty<float>(1.0f);

        public IObservableRx<Unit> ChangedStream
        {
            get
            {
                return _text.ParameterlessMerge(_alpha, _screenPosition);
            }
        }

        public Vector2 ScreenPosition
        {
            get
            {
                return _screenPosition.Value;
            }
            set
            {
                _screenPosition.Value = value;
            }
        }

        public String Text
        {
            get
            {
                return _text.Value;
            }
            set
            {
                _text.Value = value;
            }
        }

        public float Alpha
        {
            get
            {
                return _alpha.Value;
            }
            set
            {
                _alpha.Value = value;
            }
        }
    }
}
