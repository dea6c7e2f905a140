using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//This turns on or off the ability for beacons to be placed in the scene.
	public class PlaceBeaconEnabledSignal : Signal<PlaceBeaconEnabledSignal, bool>
	{
		/// <summary>
		/// True allows placing beacons, false forbids it.
		/// </summary>
		[Inject]
		public PlaceBeaconEnabledSignal()
		{
		}
	}
}
