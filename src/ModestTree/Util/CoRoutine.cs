using System.Collections;
using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// Steps a coroutine by hand. A yielded IEnumerator runs as a nested coroutine before the one
    /// that yielded it goes on; any other non-null yielded value becomes the return value, and a
    /// finished nested coroutine hands its return value to its parent. Null means "wait a step".
    /// </summary>
    public class CoRoutine
    {
        readonly Stack<Frame> _stack = new Stack<Frame>();

        public CoRoutine(IEnumerator enumerator)
        {
            _stack.Push(new Frame { Enumerator = enumerator });
        }

        public bool IsDone
        {
            get { return _stack.Count == 0; }
        }

        public object ReturnValue
        {
            get;
            private set;
        }

        /// <summary>
        /// Runs until the next yield that waits or gives a value, or to the end.
        /// </summary>
        public bool Pump()
        {
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();

                if (!top.Enumerator.MoveNext())
                {
                    _stack.Pop();

                    if (_stack.Count == 0)
                    {
                        ReturnValue = top.Value;
                    }
                    else
                    {
                        _stack.Peek().Value = top.Value;
                    }

                    continue;
                }

                var current = top.Enumerator.Current;

                if (current is IEnumerator nested)
                {
                    _stack.Push(new Frame { Enumerator = nested });
                    continue;
                }

                if (current != null)
                {
                    top.Value = current;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// A typed coroutine over an untyped one: it waits while the inner one runs and yields the
        /// inner return value last.
        /// </summary>
        public static IEnumerator<T> Wrap<T>(IEnumerator enumerator)
        {
            var coroutine = new CoRoutine(enumerator);

            while (true)
            {
                coroutine.Pump();

                if (coroutine.IsDone)
                {
                    break;
                }

                yield return default(T);
            }

            yield return (T)coroutine.ReturnValue;
        }

        class Frame
        {
            public IEnumerator Enumerator;
            public object Value;
        }
    }
}
