/*
 * Contract for a hotkey handler with a settable Enabled flag and methods to add and remove locks.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
	public interface IHotkeyHandler
	{
		bool Enabled { get; set; }
		void AddLock();
		void RemoveLock();
	}
}
