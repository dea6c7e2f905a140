/*
 * Holds the values read from the process arguments. The CommandLine library fills each property
 * marked with an OptionAttribute, matching short and long names without regard to case. The last
 * three properties carry no attribute and are set only by deep-link parsing, which fills a fresh
 * instance from a URI's query instead of from switches.
 */
using System.Collections.Generic;
using CommandLine;


namespace ModestTree.Mellevo
{
    public class CommandLineOptions : CommandLineOptionsBase
    {
        /// <summary>
        /// The parsers turn a non-empty value into an absolute path with Path.GetFullPath, so a
        /// relative "proj" becomes "&lt;current dir&gt;/proj".
        /// </summary>
        [Option("p", "project", Required = false, HelpText = "Absolute path to the project directory")]
        public string Project { get; set; }

        [Option("c", "projectCommit", Required = false, HelpText = "Commit ID to use with the server-side project or a GIT repository")]
        public string ProjectCommit { get; set; }


        [Option("g", "projectKey", Required = false, HelpText = "Project key. Identifies the project for server-side build.")]
        public string ProjectKey { get; set; }

        [Option("t", "projectTemp", Required = false, HelpText = "Project temp path. Optional if a primary project path is provided")]
        public string ProjectTemp { get; set; }

        [Option("l", "license", Required = false, HelpText = "")]
        public string LicenseKey { get; set; }


        [Option("u", "userName", Required = false, HelpText = "The username to use for this session")]
        public string Username { get; set; }

        [Option("f", "file", Required = false, HelpText = "Path within the project of the file to open")]
        public string File { get; set; }

        /// <summary>
        /// Deep-link parsing also fills this from a "token" query parameter, whatever case its key
        /// had in the link.
        /// </summary>
        [Option("a", "authtoken", Required = false, HelpText = "")]
        public string AuthToken { get; set; }

        /// <summary>
        /// Options with a null short name can be given only in long form, e.g. --apiUrl.
        /// </summary>
        [Option(null, "apiUrl", Required = false, HelpText = "")]
        public string APIUrl { get; set; }

        [Option(null, "inputMode", Required = false, HelpText = "")]
        public string InputMode { get; set; }

        [Option(null, "room", Required = false, HelpText = "")]
        public string Room { get; set; }

        [Option("b", "benchmark", Required = false, HelpText = "Launch application in benchmark mode")]
        public bool Benchmark { get; set; }

        [Option(null, "benchmark-unity-profiler", Required = false, HelpText = "Record Unity Profiler while in benchmark mode. Requires a development build. Caution: This produces large output files.")]
        public bool BenchmarkUnityProfiler { get; set; }

        [Option(null, "benchmark-language", Required = false, HelpText = "Language to load lesson using in benchmark mode")]
        public string BenchmarkLanguage { get; set; }

        /// <summary>
        /// Left at 0 when the switch is absent, as BenchmarkStateCount is.
        /// </summary>
        [Option(null, "benchmark-stateDelay", Required = false, HelpText = "Delay to use when advancing states in benchmark mode, in seconds")]
        public float BenchmarkStateDelay { get; set; }

        [Option(null, "benchmark-stateCount", Required = false, HelpText = "How many state transitions to advance before quitting")]
        public int BenchmarkStateCount { get; set; }

        [Option(null, "benchmark-output", Required = false, HelpText = "Name to use for Metrics CSV and Unity Profiler output in benchmark mode")]
        public string BenchmarkOutputName { get; set; }
        
        /// <summary>
        /// True for a link in the product's own scheme, or for a WebGL page URL that has a
        /// "sharedlink" parameter.
        /// </summary>
        public bool IsDeepLink { get; set; }
        public string DeepLinkHost { get; set; }
        /// <summary>
        /// Query parameters with lowercased, unescaped keys; null when the options came from plain
        /// switches.
        /// </summary>
        public Dictionary<string, string> OptionsDictionary { get; set; }
    }
}
