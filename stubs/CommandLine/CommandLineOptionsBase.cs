// Stand-in of the command-line parser library's 1.9 API (namespace CommandLine): the base class of
// an options object. The parser leaves the errors of its last run here, for the help text.
namespace CommandLine
{
    public abstract class CommandLineOptionsBase
    {
        protected CommandLineOptionsBase()
        {
            LastPostParsingState = new PostParsingState();
        }

        public PostParsingState LastPostParsingState { get; internal set; }
    }
}
