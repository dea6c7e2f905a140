/*
 * Wraps a repeat button as a script awaitable. Advance polls the button on every step for the
 * chosen interaction and latches a flag, and State reports Blocking until that flag is set, then
 * Complete. Result is always null, and the lifecycle hooks other than Advance do nothing.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Waits for a repeat button to be pressed or released, depending on Interaction; None never
    /// completes.
    /// </summary>
    public class TeakGuiRepeatButtonInteractionHandler : ITeakAwaitable
    {
        readonly Args _args;

        /// <summary>
        /// Latched once set and never reset, so State stays Complete after the first matching poll.
        /// </summary>
        bool _interacted;

        public TeakGuiRepeatButtonInteractionHandler(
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
            // Each advance calls only the button method that matches the chosen interaction; the
            // other one is not polled.
            switch (_args.Interaction)
            {
                // MouseDown completes on IsPressed and MouseUp on IsReleased; which edge each
                // reports is up to the button.
                case InteractionTypes.MouseDown:
                {
                    if (_args.Button.IsPressed())
                    {
                        _interacted = true;
                    }

                    break;
                }
                case InteractionTypes.MouseUp:
                {
                    if (_args.Button.IsReleased())
                    {
                        _interacted = true;
                    }

                    break;
                }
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
                if (!_interacted)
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
                return null;
            }
        }

        public class Args
        {
            public TeakGuiRepeatButton Button;
            public InteractionTypes Interaction;
        }

        public class Factory : PlaceholderFactory<Args, TeakGuiRepeatButtonInteractionHandler>
        {
        }

        /// <summary>
        /// None is the default, so an Args whose Interaction is never set leaves the awaitable
        /// blocking forever.
        /// </summary>
        public enum InteractionTypes
        {
            None,
            MouseDown,
            MouseUp,
        }
    }
}
