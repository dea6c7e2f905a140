/*
 * Defines a signal type that carries a single bool value to its subscribers when fired.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class BeaconLightsEnabledSignal : Signal<BeaconLightsEnabledSignal, bool>
	{
		[Inject]
		public BeaconLightsEnabledSignal()
		{
		}
	}
}
