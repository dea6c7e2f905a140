/*
 * Carries a status bar text message as a payload that only its constructor sets.
 */
namespace ModestTree.Mellevo
{
    public class StatusBarMessageSignal
    {
        public StatusBarMessageSignal(string message)
        {
            this.Message = message;
        }

        public string Message
        {
            get;
            private set;
        }
    }
}
