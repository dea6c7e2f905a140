using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	//This will cause the player to show up in the Notification panel temporarily.  This is useful for testing that things are firing.
	public class PlayerNotificationSignal : Signal<PlayerNotificationSignal, string>
	{
		/// <summary>
		/// Carries the text shown in the notification panel.
		/// </summary>
		[Inject]
		public PlayerNotificationSignal()
		{
		}
	}
}
