/*
 * An awaitable that is complete from the moment it is built. State always reports Complete, and
 * Result is the value given to FromResult, or null for the shared Completed instance. Every
 * lifecycle callback does nothing.
 */
using System;

namespace ModestTree.Teak.Engine
{
	public sealed class TeakAwaitable: ITeakAwaitable
	{
		public static readonly ITeakAwaitable Completed = new TeakAwaitable(null);

	    TeakAwaitable(Object value)
		{
			Result = value;
		}
		public static ITeakAwaitable FromResult(Object result)
		{
			return new TeakAwaitable(result);
		}

		public TeakAwaitableStates State
		{
			get { return TeakAwaitableStates.Complete; }
		}

		public Object Result { get; private set; }

		public void Start(TeakVm vm)
		{
		}

		public void Enter(TeakVm vm)
		{
		}

		public void Advance(TeakVm vm)
		{
		}

		public void Exit(TeakVm vm)
		{
		}

		public void Abort(TeakVm vm)
		{
		}

		public void Complete(TeakVm vm)
		{
		}

		public void Abort(TeakVm vm, Exception ex)
		{
		}
	}
}
