/*
 * Carries one status-bar message string, set at construction and read-only from then on.
 */
namespace ModestTree.Mellevo
{
    public class StatusBarMessageSignal
    {
        public StatusBarMessageSignal(string message)
        {
            Message = message;
        }

        public string Message
        {
            get;
            private set;
        }
    }
}
