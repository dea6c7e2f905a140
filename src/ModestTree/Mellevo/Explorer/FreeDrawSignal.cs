using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
	//Causes to player to enter or leave FreeDraw mode.  Clicking with the Middle-Mouse button will also switch into FreeDraw mode when not in a story.
	public class FreeDrawSignal : Signal<FreeDrawSignal, bool>
	{
		/// <summary>
		/// True enters free drawing, false leaves it.
		/// </summary>
		[Inject]
		public FreeDrawSignal()
		{
		}
	}
}
