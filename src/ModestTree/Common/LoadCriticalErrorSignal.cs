/*
 * Carries a load error message and two flags, CanReconnect and CheckForRoom, both false unless the
 * sender passes them. Values never change after construction.
 */
namespace ModestTree.Common
{
    public class LoadCriticalErrorSignal
    {
        public LoadCriticalErrorSignal(string error, bool canReconnect = false, bool checkForRoom = false)
        {
            this.Error = error;
            this.CanReconnect = canReconnect;
            this.CheckForRoom = checkForRoom;
        }

        public string Error { get; private set; }

        public bool CanReconnect { get; private set; }

        public bool CheckForRoom { get; private set; }
    }
}
