using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//Sets the line thickness whhile in FreeDraw mode.  There are presently three thicknesses: Thin, Medium, and Thick.  Scrollwheel also initiates this.
	public class FreeDrawLineThicknessSignal : Signal<FreeDrawLineThicknessSignal, float>
	{
		/// <summary>
		/// Carries the new line thickness as a float.
		/// </summary>
		[Inject]
		public FreeDrawLineThicknessSignal()
		{
		}
	}
}
