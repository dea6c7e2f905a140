using System;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// GUI element that is a slider, can be horizontal or vertical. Useful to create simple Graphical User Interfaces.
    /// </summary>
    public class TeakGuiSlider : ITeakGuiElement
    {
        public TeakGuiSlider()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public string Name { get; set; }

        public Rect Rect { get; set; }

        public float Value { get; set; }

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        public bool IsHorizontal { get; set; }

        /// <summary>
        /// The value moves only between MinValue and MaxValue as Unity's slider gives it.
        /// </summary>
        [TeakIgnore]
        public void Render()
        {
            if (IsHorizontal)
            {
                Value = GUI.HorizontalSlider(Rect, Value, MinValue, MaxValue);
            }
            else
            {
                Value = GUI.VerticalSlider(Rect, Value, MinValue, MaxValue);
            }
        }
    }
}
