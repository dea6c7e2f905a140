/*
 * Serializable set of tint colours, a colour multiplier and a fade duration for a selectable.
 * Implicit operators convert it both ways to the engine's ColorBlock, so it can be stored in this
 * form and handed to the engine unchanged. The operators copy the six values field by field.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A default-constructed value has every colour and the multiplier at zero; defaultColorBlock
    /// gives usable starting values.
    /// </summary>
    [Serializable]
    public struct MgColorBlock
    {
        [SerializeField]
        Color _normalColor;

        [SerializeField]
        Color _highlightedColor;

        [SerializeField]
        Color _pressedColor;

        [SerializeField]
        Color _disabledColor;

        /// <summary>
        /// The Range attribute only limits editing in the inspector; the colorMultiplier setter
        /// accepts any value.
        /// </summary>
        [SerializeField, Range(1f, 5f)]
        float _colorMultiplier;

        /// <summary>
        /// Time the colour tint takes to fade from one state colour to the next.
        /// </summary>
        [SerializeField]
        float _fadeDuration;

        public Color normalColor
        {
            get { return _normalColor; }
            set { _normalColor = value; }
        }

        public Color highlightedColor
        {
            get { return _highlightedColor; }
            set { _highlightedColor = value; }
        }

        public Color pressedColor
        {
            get { return _pressedColor; }
            set { _pressedColor = value; }
        }

        public Color disabledColor
        {
            get { return _disabledColor; }
            set { _disabledColor = value; }
        }

        public float colorMultiplier
        {
            get { return _colorMultiplier; }
            set { _colorMultiplier = value; }
        }

        public float fadeDuration
        {
            get { return _fadeDuration; }
            set { _fadeDuration = value; }
        }

        public static MgColorBlock defaultColorBlock
        {
            // Builds a new value on each read. Color32 components are bytes converted to 0..1
            // floats, so 215 becomes about 0.84. The disabled colour equals the pressed colour.
            get
            {
                return new MgColorBlock
                {
                    _normalColor = new Color32(255, 255, 255, 255),
                    _highlightedColor = new Color32(215, 215, 215, 255),
                    _pressedColor = new Color32(200, 200, 200, 255),
                    _disabledColor = new Color32(200, 200, 200, 255),
                    colorMultiplier = 1,
                    fadeDuration = 0.1f,
                };
            }
        }

        // The engine's selectable takes its tint colours as a ColorBlock.
        public static implicit operator ColorBlock(MgColorBlock source)
        {
            return new ColorBlock
            {
                normalColor = source.normalColor,
                highlightedColor = source.highlightedColor,
                pressedColor = source.pressedColor,
                disabledColor = source.disabledColor,
                colorMultiplier = source.colorMultiplier,
                fadeDuration = source.fadeDuration,
            };
        }

        // A selectable's colours read back from the engine's ColorBlock.
        public static implicit operator MgColorBlock(ColorBlock source)
        {
            return new MgColorBlock
            {
                normalColor = source.normalColor,
                highlightedColor = source.highlightedColor,
                pressedColor = source.pressedColor,
                disabledColor = source.disabledColor,
                colorMultiplier = source.colorMultiplier,
                fadeDuration = source.fadeDuration,
            };
        }
    }
}
