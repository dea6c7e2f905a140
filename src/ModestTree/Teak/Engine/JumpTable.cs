/*
 * Remembers which stack value was on top at each address, so Find can report the value in effect
 * at any address. Push and Pop change the stack and then call Pin, which records the new top at an
 * address. Addresses passed to Pin must not decrease. A null sentinel sits at the bottom of the
 * stack and at address 0.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Teak.Engine
{
	public class JumpTable<T> where T : class
	{
		int _lastAddress;

		readonly SortedList<int, T> _lookup = new SortedList<Int32, T>();
		readonly Stack<T> _stack = new Stack<T>();

		public JumpTable()
		{
			_stack.Push(null);
			_lookup[0] = null;
		}

		public int StackCount
		{
			get { return _stack.Count - 1; }
		}

		public void Push(int address, T value)
		{
			_stack.Push(value);
			Pin(address);
		}

		public T Pop(int address)
		{
			Assert.That(_stack.Count > 1, "stack underflow");
			var ret = _stack.Pop();
			Pin(address);
			return ret;
		}

		public T Peek()
		{
			return _stack.Peek();
		}

		public void Pin(int address)
		{
			Assert.That(address >= _lastAddress, 
                "jump table address out of order");
			_lastAddress = address;
			_lookup[address] = _stack.Peek();
		}

		public T Find(int address)
		{
			if (_lookup.Count == 0)
			{
				return null;
			}

			// Finds the largest pinned address that is not above the query. Example: with pins at
			// 0 (null), 10 (A) and 20 (B), Find(15) misses and gets ~index = 2, minus 1 gives 1,
			// so the result is A.
			var index = _lookup.Keys.BinarySearch(address);
			if (index < 0)
			{
				index = ~index - 1;
			}
			return _lookup.Values[index];
		}

		public void Clear()
		{
			_stack.Clear();
			_stack.Push(null);
			_lookup.Clear();
			_lookup[0] = null;
			_lastAddress = 0;
		}
	}
}
