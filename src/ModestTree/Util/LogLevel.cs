namespace ModestTree.Util
{
    /// <summary>
    /// How important a logged line is, from the most chatty to the most severe.
    /// </summary>
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Heading,
        Warning,
        Error,
        Fatal,
    }
}
