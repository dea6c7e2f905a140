/*
 * Blocks a script until a GUI button reports a click, then completes with a null result. Advance
 * polls the button each step according to the requested interaction kind. MouseClick is the only
 * kind handled, so any other kind, including None, leaves the awaitable Blocking.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakGuiButtonInteractionHandler : ITeakAwaitable
    {
        readonly Args _args;

        /// <summary>
        /// Latches true on the first detected click and is never reset.
        /// </summary>
        bool _interacted;

        public TeakGuiButtonInteractionHandler(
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
            // The switch picks how to poll the button. A kind without a case polls nothing.
            switch (_args.Interaction)
            {
                case InteractionTypes.MouseClick:
                    {
                        // hasBeenClicked updates the trigger, so make sure
                        // that it is always called when in the right interaction mode
                        if (_args.Button.HasBeenClicked())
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

        /// <summary>
        /// Stays Blocking until the first click is seen in Advance.
        /// </summary>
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
                // The script only waits for the click, so no value is produced. The skipped-input
                // path in TeakStaticHelper completes with true instead.
                return null;
            }
        }

        public class Args
        {
            public TeakGuiButton Button;
            public InteractionTypes Interaction;
        }

        public class Factory : PlaceholderFactory<Args, TeakGuiButtonInteractionHandler>
        {
        }

        public enum InteractionTypes
        {
            None,
            MouseClick,
        }
    }
}
