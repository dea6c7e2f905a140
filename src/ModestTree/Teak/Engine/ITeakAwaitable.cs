/*
 * Declares a waitable operation that a TeakVm drives through start, enter, advance, exit, abort
 * and complete calls, reporting a state and result.
 */
namespace ModestTree.Teak.Engine
{
    using System;

    public interface ITeakAwaitable
    {
        void Start(TeakVm vm);
        void Enter(TeakVm vm);
        void Advance(TeakVm vm);
        void Exit(TeakVm vm);
        void Abort(TeakVm vm, Exception ex);
        void Complete(TeakVm vm);
        TeakAwaitableStates State { get; }
        object Result { get; }
    }

    public enum TeakAwaitableStates
    {
        Continue,
        Blocking,
        Animating,
        Sleeping,
        Complete
    }
}
