/*
 * Wraps one status bar message string, which only the class itself can set.
 */
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
	public class StatusBarMessageSignal
	{
		public StatusBarMessageSignal(string message)
		{
			Message = message;
		}

		public string Message
		{
			get;
			private set;
		}
	}
}
