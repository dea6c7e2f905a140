/*
 * Draws a toolbar each frame through Unity's GUI.Toolbar and turns any change of SelectedIndex
 * into a pending click flag. HasBeenClicked consumes that flag, and WaitForClick clears it before
 * handing the toolbar to a handler built by TeakStaticHelper, so a change recorded before the wait
 * is discarded.
 */
using System;
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakGuiToolbar : ITeakGuiElement
    {
        public TeakGuiToolbar()
        {
            Id = Guid.NewGuid();
        }

        /// <summary>
        /// A click means a selection change, so pressing the already selected button sets nothing.
        /// </summary>
        protected bool _clicked;

        public Guid Id { get; private set; }

        public string Name { get; set; }
        public Rect Rect { get; set; }

        public string[] Texts { get; set; }
        public Texture[] Images { get; set; }
        public GUIContent[] Contents { get; set; }
        public int SelectedIndex { get; set; }

        [TeakIgnore]
        public virtual void Render()
        {
            var oldSelection = SelectedIndex;

            // Only one source is drawn, preferring Contents, then Images, then Texts; if all are
            // null or empty, nothing is drawn and SelectedIndex stays.
            if (Contents != null && Contents.Length > 0)
            {
                SelectedIndex = GUI.Toolbar(Rect, SelectedIndex, Contents);
            }
            else if (Images != null && Images.Length > 0)
            {
                SelectedIndex = GUI.Toolbar(Rect, SelectedIndex, Images);
            }
            else if (Texts != null && Texts.Length > 0)
            {
                SelectedIndex = GUI.Toolbar(Rect, SelectedIndex, Texts);
            }

            if (oldSelection != SelectedIndex)
            {
                _clicked = true;
            }
        }

        public bool HasBeenClicked()
        {
            // Read and clear in one call, so two changes between calls are reported once.
            if (_clicked)
            {
                _clicked = false;
                return true;
            }
            return false;
        }

        [TeakCoroutine]
        [TeakType("int")]
        public ITeakAwaitable WaitForClick(
            [TeakAutoParameter]
            TeakFork fork)
        {
            _clicked = false;
            return TeakStaticHelper.Instance
                .CreateGuiToolbarInteractionHandler(fork, this);
        }
    }
}
