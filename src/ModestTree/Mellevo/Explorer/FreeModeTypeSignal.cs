using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//This causes the player to switch between FreeFly and FreeDraw.  To enter and leave FreeMode use FreeModeSignal.
	public class FreeModeTypeSignal : Signal<FreeModeTypeSignal, FreeModeType>
	{
		/// <summary>
		/// Carries the free mode type to switch to.
		/// </summary>
		[Inject]
		public FreeModeTypeSignal()
		{
		}
	}
}
