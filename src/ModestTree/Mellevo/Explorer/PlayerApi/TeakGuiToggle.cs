/*
 * Draws an on/off toggle and records when its value changes. Render chooses the label by checking
 * Content first, then Image, then Text, and compares the Toggle value before and after drawing.
 * Any change latches a click flag that scripts can poll or wait on.
 */
using System;
using UnityEngine;
using ModestTree.Teak.Engine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// GUI element that is a toggle, can be on or off. Useful to create simple Graphical User Interfaces. 
    /// </summary>
    public class TeakGuiToggle : ITeakGuiElement
    {
        private bool _clicked;

        public TeakGuiToggle()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public string Name { get; set; }

        public Rect Rect { get; set; }

        public string Text { get; set; }

        public Texture Image { get; set; }

        public GUIContent Content { get; set; }

        public bool Toggle { get; set; }

        [TeakIgnore]
        public void Render()
        {
            var lastState = Toggle;
            if (Content != null)
            {
                // GUI.Toggle returns the new state, which is written back so that the value
                // persists between frames.
                Toggle = GUI.Toggle(Rect, Toggle, Content);
            }
            else if (Image != null)
            {
                Toggle = GUI.Toggle(Rect, Toggle, Image);
            }
            else
            {
                Toggle = GUI.Toggle(Rect, Toggle, Text);
            }

            // Changes are noticed only here, so setting Toggle from code does not count as a
            // click.
            if (lastState != Toggle)
            {
                _clicked = true;
            }
        }

        /// <summary>
        /// Returns true once per latched change and then clears it. Several changes made before one
        /// poll count as one.
        /// </summary>
        public bool HasBeenClicked()
        {
            if (_clicked)
            {
                _clicked = false;
                return true;
            }

            return false;
        }

        [TeakCoroutine]
        [TeakType("bool")]
        public ITeakAwaitable WaitForClick([TeakAutoParameter] TeakFork fork)
        {
            // Clears any earlier change first, so only a toggle made after the wait starts can end
            // it.
            _clicked = false;
            return TeakStaticHelper.Instance.CreateGuiToggleInteractionHandler(fork, this);
        }
    }
}
