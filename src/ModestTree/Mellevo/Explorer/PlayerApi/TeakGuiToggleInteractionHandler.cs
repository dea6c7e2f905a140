/*
 * Blocks a script until a GUI toggle reports a click, then yields the toggle's state as read at
 * that click. Advance polls the toggle each step. State turns Complete once any click has been
 * seen.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakGuiToggleInteractionHandler : ITeakAwaitable
    {
        readonly Args _args;

        bool _hasClicked;
        /// <summary>
        /// Stays false until a click is seen, so Result is false before then.
        /// </summary>
        bool _value;

        public TeakGuiToggleInteractionHandler(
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
            // If Advance runs again after a click, a later click overwrites _value with the newer
            // toggle state.
            if (_args.Toggle.HasBeenClicked())
            {
                _hasClicked = true;
                _value = _args.Toggle.Toggle;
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
                // Boxed bool holding the toggle state from the latest click seen.
                return _value;
            }
        }

        public class Args
        {
            public TeakGuiToggle Toggle;
        }

        public class Factory : PlaceholderFactory<Args, TeakGuiToggleInteractionHandler>
        {
        }
    }
}
