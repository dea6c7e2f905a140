/*
 * Draws a clickable button and latches clicks so that scripts can poll for them or wait for one.
 * Render chooses the button label by checking Content first, then Image, then Text. A click sets a
 * flag that stays set until HasBeenClicked reads it or WaitForClick resets it.
 */
using System;
using UnityEngine;
using ModestTree.Teak.Engine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakGuiButton : ITeakGuiElement
    {
        /// <summary>
        /// Set by Render and cleared only by HasBeenClicked or WaitForClick, so a click made
        /// between polls is not lost.
        /// </summary>
        private bool _clicked;

        public TeakGuiButton()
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
                if (GUI.Button(Rect, Content))
                {
                    _clicked = true;
                }
            }
            else if (Image != null)
            {
                if (GUI.Button(Rect, Image))
                {
                    _clicked = true;
                }
            }
            else
            {
                if (GUI.Button(Rect, Text))
                {
                    _clicked = true;
                }
            }
        }

        public bool IsMouseDown()
        {
            // Reads the latched flag without clearing it, so it stays true after a click until
            // something consumes it.
            return _clicked;
        }

        /// <summary>
        /// Returns true once per latched click and clears the flag. Two clicks made before one poll
        /// count as one.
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
            // Clears any earlier click first, so only a click made after the wait starts can
            // finish it.
            _clicked = false;
            return TeakStaticHelper.Instance.CreateGuiButtonInteractionHandler(fork, this, TeakGuiButtonInteractionHandler.InteractionTypes.MouseClick);
        }
    }
}
