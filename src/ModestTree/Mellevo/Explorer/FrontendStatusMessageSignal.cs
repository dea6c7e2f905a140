namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// A line for the frontend's status text; an empty message clears it.
    /// </summary>
    public class FrontendStatusMessageSignal
    {
        public FrontendStatusMessageSignal(string message, bool isError)
        {
            Message = message;
            IsError = isError;
        }

        public string Message { get; private set; }
        public bool IsError { get; private set; }
    }
}
