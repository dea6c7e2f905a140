using System.Collections.Generic;
using UnityEngine.Events;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A pool of reusable objects: Get hands out a released one (or a new one), Release takes it
    /// back. The optional actions run on each object as it is handed out and as it comes back.
    /// </summary>
    public class MgObjectPool<T> where T : new()
    {
        readonly Stack<T> _stack = new Stack<T>();
        readonly UnityAction<T> _actionOnGet;
        readonly UnityAction<T> _actionOnRelease;

        public MgObjectPool(UnityAction<T> actionOnGet, UnityAction<T> actionOnRelease)
        {
            _actionOnGet = actionOnGet;
            _actionOnRelease = actionOnRelease;
        }

        public T Get()
        {
            var element = _stack.Count == 0 ? new T() : _stack.Pop();
            _actionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            _actionOnRelease?.Invoke(element);
            _stack.Push(element);
        }
    }
}
