/*
 * Message holding an error text and two flags, reconnect allowed and room check, all set only in
 * the constructor.
 */
namespace ModestTree.Mellevo.Explorer
{
	public class LoadCriticalErrorSignal
	{
		public LoadCriticalErrorSignal(string error, bool canReconnect, bool checkForRoom)
		{
			Error = error;
			CanReconnect = canReconnect;
			CheckForRoom = checkForRoom;
		}

		public string Error { get; private set; }
		public bool CanReconnect { get; private set; }
		public bool CheckForRoom { get; private set; }
	}
}
