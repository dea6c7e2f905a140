using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//This removes all the user placed beacons from the scene.
	public class RemoveBeaconSignal : Signal<RemoveBeaconSignal>
	{
		/// <summary>
		/// Has no payload and removes every user placed beacon.
		/// </summary>
		[Inject]
		public RemoveBeaconSignal()
		{
		}
	}
}
