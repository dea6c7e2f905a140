using ModestTree.Dalrelor;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
	//Switches between Free and Straight modes in FreeDraw.  This action is available by clicking the current FreeDraw button while in FreeDraw.
	public class FreeDrawDrawModeSignal : Signal<FreeDrawDrawModeSignal, DrawMode>
	{
		/// <summary>
		/// Carries the draw mode to use next.
		/// </summary>
		[Inject]
		public FreeDrawDrawModeSignal()
		{
		}
	}
}
