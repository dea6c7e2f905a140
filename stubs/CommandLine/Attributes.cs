// Stand-in of the command-line parser library's 1.9 API (namespace CommandLine): the attributes
// that bind an options object's properties to switches, and the method that gives the help text.
using System;

namespace CommandLine
{
    /// <summary>
    /// One switch: a one-letter short name (-p), a long name (--project), or both.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; private set; }
        public string LongName { get; private set; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
    }

    /// <summary>
    /// Marks the method that returns the usage text: it is written to the parser's HelpWriter when
    /// parsing fails or --help is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class HelpOptionAttribute : Attribute
    {
        public HelpOptionAttribute()
        {
            LongName = "help";
        }

        public string LongName { get; private set; }
    }
}
