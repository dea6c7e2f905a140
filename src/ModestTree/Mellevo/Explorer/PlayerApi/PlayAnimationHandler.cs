/*
 * Plays a TeakAnimation over TotalSeconds as an awaitable. Each Advance adds the frame time to a
 * timer and sets the animation to the elapsed fraction, and State stays Blocking until the timer
 * reaches TotalSeconds. Targets are flagged as animating on Enter and unflagged on Exit, Abort or
 * Complete, and the timer is the only saved state.
 */
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class PlayAnimationHandler : ITeakAwaitable, ITeakRestorable
    {
        readonly Args _args;
        double _currentSeconds;

        public PlayAnimationHandler(Args args)
        {
            _args = args;
        }
        
        public void Start(TeakVm vm)
        {}

        public void Enter(TeakVm vm)
        {
            UpdateAnimationState(true);
        }

        public void Advance(TeakVm vm)
        {
            // Do this so that the we don't need to step through the entire simulation to get to the point we want
            if (vm.IsSimulating)
            {
                // During simulation the timer jumps to the end in one step, so State becomes
                // Complete after this advance.
                _currentSeconds = _args.TotalSeconds;
            }
            else
            {
                _currentSeconds += Time.deltaTime;
            }
            // For example, 0.5 s elapsed of 2 s gives 0.25; the clamp holds the value at 1 once
            // the timer overshoots.
            var normalizedTime = Mathf.Clamp01((float)(_currentSeconds / _args.TotalSeconds));
            _args.Animation.SetNormalized(normalizedTime);
        }

        public void Exit(TeakVm vm)
        {
            UpdateAnimationState(false);
        }

        public void Abort(TeakVm vm, System.Exception ex)
        {
            UpdateAnimationState(false);
        }

        public void Complete(TeakVm vm)
        {
            UpdateAnimationState(false);
        }

        public TeakAwaitableStates State
        {
            get { return _currentSeconds < _args.TotalSeconds ? TeakAwaitableStates.Blocking : TeakAwaitableStates.Complete; }
        }

        public object Result
        {
            get { return null; }
        }

        public void SaveState(TeakStateBuffer buffer)
        {
            buffer.Write(_currentSeconds);
        }

        public void RestoreState(TeakStateBuffer buffer)
        {
            _currentSeconds = buffer.ReadDouble();
        }

        void UpdateAnimationState(bool animating)
        {
            // Targets are evaluated anew on each call rather than cached.
            var targets = _args.Animation.EvaluateTargets();
            foreach (var selectedTransform in targets)
            {
                if (animating)
                {
                    selectedTransform.StartAnimation();
                }
                else
                {
                    selectedTransform.StopAnimation();
                }
            }
        }

        // The arguments to CreatePartnerFactory() and ctor must match
        public class Factory : PlaceholderFactory<Args, PlayAnimationHandler>
        {}

        public class Args
        {
            public TeakAnimation Animation;
            public double TotalSeconds;
        }
    }
}
