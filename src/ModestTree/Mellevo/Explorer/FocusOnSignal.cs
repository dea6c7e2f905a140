/*
 * Signal type carrying a Bounds and a float to subscribers when fired.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class FocusOnSignal : Signal<FocusOnSignal, Bounds, float>
	{
		[Inject]
		public FocusOnSignal()
		{
		}
	}
}
