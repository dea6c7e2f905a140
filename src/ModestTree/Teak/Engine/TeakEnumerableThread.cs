/*
 * Exposes a script method as a lazy IEnumerable, where each value the method yields becomes the
 * next element. Each enumerator owns a fresh VM bound to the given fork. Reset puts that VM in the
 * Yield state with the parameters pushed and the method's invoker called. As a result, the first
 * MoveNext continues the VM exactly as every later MoveNext does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModestTree;

namespace ModestTree.Teak.Engine
{
	public class TeakEnumerableThread<T> : IEnumerable<T>
	{
		readonly TeakRuntime _runtime;
		readonly TeakFork _fork;
		readonly object[] _parameters;
		SymbolInfo _method;

		public TeakEnumerableThread(TeakRuntime runtime, TeakFork fork, SymbolInfo method,  params Object[] parameters)
		{
			_runtime = runtime;
			_fork = fork;
			_method = method;
			_parameters = parameters;
		}

		public IEnumerator<T> GetEnumerator()
		{
		    return new ImplInternal(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new ImplInternal(this);
        }

        class ImplInternal : IEnumerator<T>
        {
            readonly TeakEnumerableThread<T> _owner;
            readonly TeakVm _vm;

            T _current;

            public ImplInternal(TeakEnumerableThread<T> owner)
            {
                _owner = owner;
                _vm = new TeakVm(owner._runtime, owner._fork, null);
                Reset();
            }

            public void Dispose()
            {
            }

            public T Current
            {
                get { return _current; }
            }

            object IEnumerator.Current
            {
                get { return _current; }
            }

            /// <summary>
            /// Resumes the VM if it stopped at a yield, then reads the state it reached. Complete
            /// ends the sequence and clears Current. Yield pops the yielded value into Current. Any
            /// other state, such as a block or crash, throws because an enumerator cannot wait.
            /// </summary>
            public bool MoveNext()
            {
                if (_vm.State == TeakVm.States.Yield)
                {
                    _vm.Continue();
                }

                if (_vm.State == TeakVm.States.Complete)
                {
                    _current = default(T);
                    return false;
                }

                if (_vm.State == TeakVm.States.Yield)
                {
                    _current = _vm.PopSingle<T>();
                    return true;
                }

                throw Assert.CreateException("vm state {0} not valid within an enumerator", _vm.State);
            }

            /// <summary>
            /// State is forced to Yield after the VM reset so that the first MoveNext calls
            /// Continue. Parameters are pushed in order before the method is called.
            /// </summary>
            public void Reset()
            {
                _vm.Reset();
                _vm.State = TeakVm.States.Yield;
                foreach (var t in _owner._parameters)
                {
                    _vm.Push(t);
                }
                var invoker = _owner._runtime.GetMethodInvoker(_owner._method);
                _vm.CallImmediate(invoker);
            }
        }

	}
}
