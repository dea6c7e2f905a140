/*
 * Tracks a repeat button as a pressed/released state pair that player scripts can poll or wait on.
 * Render updates the pair from GUI.RepeatButton, which returns true on each frame the button is
 * held. IsPressed and IsReleased read the pair, and the two wait methods clear one flag before
 * waiting so that an earlier state does not end the wait at once.
 */
using System;
using UnityEngine;
using ModestTree.Teak.Engine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// GUI element that is a button, but returns true repeatedly as long as the user holds down the mouse button.
    /// Useful to create simple Graphical User Interfaces.
    /// </summary>
    public class TeakGuiRepeatButton : ITeakGuiElement
    {
        /// <summary>
        /// Together with _released this forms a small state machine. A held frame sets pressed and
        /// clears released. The first frame not held after that clears pressed and sets released,
        /// so released stays set until a new press or WaitForMouseUp clears it.
        /// </summary>
        private bool _pressed;
        private bool _released;

        public TeakGuiRepeatButton()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; private set; }

        public string Name { get; set; }

        public Rect Rect { get; set; }

        public string Text { get; set; }

        public Texture Image { get; set; }

        public GUIContent Content { get; set; }

        [TeakIgnore]
        public void Render()
        {
            if (Content != null)
            {
                if (GUI.RepeatButton(Rect, Content))
                {
                    _pressed = true;
                    _released = false;
                }
                else if (_pressed)
                {
                    _pressed = false;
                    _released = true;
                }
            }
            else if (Image != null)
            {
                if (GUI.RepeatButton(Rect, Image))
                {
                    _pressed = true;
                    _released = false;
                }
                else if (_pressed)
                {
                    _pressed = false;
                    _released = true;
                }
            }
            else
            {
                if (GUI.RepeatButton(Rect, Text))
                {
                    _pressed = true;
                    _released = false;
                }
                else if (_pressed)
                {
                    _pressed = false;
                    _released = true;
                }
            }
        }

        [TeakAttribute("TeakPure")]
        public bool IsPressed()
        {
            // The two flags are never both set by Render, so this is true exactly while the button
            // is held.
            return _pressed && !_released;
        }

        [TeakAttribute("TeakPure")]
        public bool IsReleased()
        {
            return !_pressed && _released;
        }

        [TeakCoroutine]
        [TeakType("bool")]
        public ITeakAwaitable WaitForMouseDown([TeakAutoParameter] TeakFork fork)
        {
            // If the button is still held, the next Render sets this again, so a held button can
            // finish the wait on the following frame.
            _pressed = false;
            return TeakStaticHelper.Instance.CreateGuiRepeatButtonInteractionHandler(fork, this, TeakGuiRepeatButtonInteractionHandler.InteractionTypes.MouseDown);
        }

        [TeakCoroutine]
        [TeakType("bool")]
        public ITeakAwaitable WaitForMouseUp([TeakAutoParameter] TeakFork fork)
        {
            // Clears a release left over from an earlier press, so the wait ends only on a release
            // that comes after it starts.
            _released = false;
            return TeakStaticHelper.Instance.CreateGuiRepeatButtonInteractionHandler(fork, this, TeakGuiRepeatButtonInteractionHandler.InteractionTypes.MouseUp);
        }
    }
}
