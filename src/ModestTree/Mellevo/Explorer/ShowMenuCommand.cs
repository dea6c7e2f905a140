using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//Causes the menu to display or go away.  This would normally fire on the press and release of the Tab key.  If modalKeyEnabled is turned off then this will have no effect.
	public class ShowMenuCommand : Signal<ShowMenuCommand, bool>
	{
		/// <summary>
		/// True shows the menu, false hides it.
		/// </summary>
		[Inject]
		public ShowMenuCommand()
		{
		}
	}
}
