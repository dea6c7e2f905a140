/*
 * Delays a script for a fixed number of seconds and then completes with a preset result. Advance
 * adds each frame's delta time to an accumulator. State reports Sleeping until the accumulator
 * reaches TotalSeconds. The accumulator is saved and restored, so a restored script resumes
 * partway through the wait. TeakStaticHelper returns it in place of input handlers when user input
 * is skipped.
 */
using System;
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class WaitForSecondsHandler : ITeakAwaitable, ITeakRestorable
    {
        readonly Args _args;

        /// <summary>
        /// Elapsed seconds, starting at zero and only growing through Advance or RestoreState.
        /// </summary>
        double _currentSeconds;

        public WaitForSecondsHandler(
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

        /// <summary>
        /// Example: TotalSeconds 0.5 at a steady 0.016 delta completes after 32 advances, since 31
        /// steps give 0.496 and 32 steps give 0.512.
        /// </summary>
        public void Advance(TeakVm vm)
        {
            // Don't worry about framerate independence, that doesn't matter for this type of delay
            _currentSeconds += Time.deltaTime;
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

        public object Result
        {
            get { return _args.Result; }
        }

        public TeakAwaitableStates State
        {
            get
            {
                // Uses >= so that a TotalSeconds of zero or less completes at the first check,
                // before any advance.
                if (_currentSeconds >= _args.TotalSeconds)
                {
                    return TeakAwaitableStates.Complete;
                }

                return TeakAwaitableStates.Sleeping;
            }
        }

        public void SaveState(TeakStateBuffer buffer)
        {
            // Only elapsed time is written. TotalSeconds and Result are not, so they come from
            // Args.
            buffer.Write(_currentSeconds);
        }

        public void RestoreState(TeakStateBuffer buffer)
        {
            _currentSeconds = buffer.ReadDouble();
        }

        public class Args
        {
            /// <summary>
            /// Seconds, compared against the accumulated Time.deltaTime.
            /// </summary>
            public double TotalSeconds;
            // We could pass in a generic type instead of object but don't see a big reason to do that now
            public object Result;
        }

        public class Factory : PlaceholderFactory<Args, WaitForSecondsHandler>
        {
        }
    }
}
