using System;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//Indicates that an error ocurred while launching one of the elements of launching Media UI
	public class PlayerUiErrorSignal : Signal<PlayerUiErrorSignal, Guid, string>
	{
		/// <summary>
		/// Carries the element's key and the error message.
		/// </summary>
		[Inject]
		public PlayerUiErrorSignal()
		{
		}
	}
}
