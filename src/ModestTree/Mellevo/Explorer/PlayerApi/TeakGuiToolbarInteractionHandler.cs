/*
 * Blocks a script until a GUI toolbar reports a click, then yields the toolbar's selected index
 * read at that click. Advance polls the toolbar each step. State turns Complete once any click has
 * been seen.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakGuiToolbarInteractionHandler : ITeakAwaitable
    {
        readonly Args _args;

        bool _hasClicked;
        /// <summary>
        /// Zero until a click is seen, the same value the skipped-input path in TeakStaticHelper
        /// returns.
        /// </summary>
        int _selectedIndex;

        public TeakGuiToolbarInteractionHandler(
            Args args)
        {
            _args = args;
        }

        public void Start(TeakVm vm)
        {
        }

        public void Enter(TeakVm vm)
        {
        }

        public void Advance(TeakVm vm)
        {
            // The index is read in the same step that detects the click. A later click seen by
            // Advance replaces it.
            if (_args.Toolbar.HasBeenClicked())
            {
                _hasClicked = true;
                _selectedIndex = _args.Toolbar.SelectedIndex;
            }
        }

        public void Exit(TeakVm vm)
        {
        }

        public void Abort(TeakVm vm, Exception ex)
        {
        }

        public void Complete(TeakVm vm)
        {
        }

        public TeakAwaitableStates State
        {
            get
            {
                if (!_hasClicked)
                {
                    return TeakAwaitableStates.Blocking;
                }

                return TeakAwaitableStates.Complete;
            }
        }

        public object Result
        {
            get
            {
                // Boxed int. Example: a click that leaves the third entry selected yields 2.
                return _selectedIndex;
            }
        }

        public class Args
        {
            public TeakGuiToolbar Toolbar;
        }

        public class Factory : PlaceholderFactory<Args, TeakGuiToolbarInteractionHandler>
        {
        }
    }
}
