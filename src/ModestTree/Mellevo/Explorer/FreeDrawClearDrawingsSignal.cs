using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//This wipes all the current pen drawings from the scene.
	public class FreeDrawClearDrawingsSignal : Signal<FreeDrawClearDrawingsSignal>
	{
		/// <summary>
		/// Has no payload; firing it is the whole request.
		/// </summary>
		[Inject]
		public FreeDrawClearDrawingsSignal()
		{
		}
	}
}
