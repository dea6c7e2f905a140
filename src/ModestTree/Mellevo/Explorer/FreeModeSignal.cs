using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//Causes the the player to enter or leave the initial state of FreeFly mode.  Use FreeModeTypeSignal to switch modes once inside the story.
	public class FreeModeSignal : Signal<FreeModeSignal, bool>
	{
		/// <summary>
		/// True enters the initial free mode state, false leaves it.
		/// </summary>
		[Inject]
		public FreeModeSignal()
		{
		}
	}
}
