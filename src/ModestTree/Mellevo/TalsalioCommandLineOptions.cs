/*
 * Declares the command line switches shared by the programs and parses the process arguments into
 * one static options instance on first use. Each property is bound to a short and a long switch
 * through OptionAttribute. Before handing the arguments to the command line library, the parser
 * checks that no switch name is declared twice. Later readers go through the Options property,
 * which parses lazily. ParseArgs may run only once per process, because it asserts that nothing
 * has been stored yet.
 */
using System;
using System.IO;
using System.Linq;
using CommandLine;
using CommandLine.Text;
using UnityEngine;
using ModestTree;
using ModestTree.Util;

// This file contains the command line options that are shared between the
// explorer and editor programs

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Every option is marked not required, so any switch left off the command line stays null.
    /// </summary>
    public class TalsalioCommandLineOptions : CommandLineOptionsBase
    {
        // Used for explorer
        [Option(
            "o", "organizationId", Required = false,
            HelpText = "Organization ID. Only applicable if -web is also given.")]
        public string OrgId
        {
            get; set;
        }

        [Option(
            "i", "projectId", Required = false,
            HelpText = "")]
        public string ProjectId
        {
            get; set;
        }

        /// <summary>
        /// After a successful parse ParseArgs resolves a non-empty value with Path.GetFullPath, so
        /// a relative path is taken against the current working directory.
        /// </summary>
        [Option(
            "p", "project", Required = false,
            HelpText = "If used with the -web switch, then this should be "
            + "the project ID for the project you wish to open.  "
            + "If used without the -web switch, this should be the path "
            + "to the project directory")]
        public string Project
        {
            get; set;
        }

        [Option(
            "g", "projectKey", Required = false,
            HelpText = "Project key. Identifies the project for server-side build.")]
        public string ProjectKey
        {
            get; set;
        }

        [Option(
            "c", "projectCommit", Required = false,
            HelpText = "Project commit. When referencing a server-side project or GIT repository the commit may be specified.")]
        public string ProjectCommit
        {
            get; set;
        }

        [Option(
            "t", "projectTemp", Required = false,
            HelpText = "Project temp path. Optional if a primary project path is provided")]
        public string ProjectTemp
        {
            get; set;
        }

        [Option(
            "l", "license", Required = false,
            HelpText = "")]
        public string LicenseKey
        {
            get; set;
        }

        [Option(
            "u", "userName", Required = false,
            HelpText = "Username.  Only applicable if -web is also given.")]
        public string Username
        {
            get; set;
        }

        [Option(
            "e", "email", Required = false,
            HelpText = "Email.  Only applicable if -web is also given.")]
        public string Email
        {
            get; set;
        }

        [Option(
            "f", "file", Required = false,
            HelpText = "Path within the project of the file to open")]
        public string File
        {
            get; set;
        }

        [Option(
            "a", "authtoken", Required = false,
            HelpText = "")]
        public string AuthToken
        {
            get; set;
        }

        /// <summary>
        /// No short switch is given, so this option is reached only by its long name; null short
        /// names are left out of the duplicate check.
        /// </summary>
        [Option(
            null, "apiUrl", Required = false,
            HelpText = "")]
        public string APIUrl
        {
            get; set;
        }

        [Option(
            null, "inputMode", Required = false,
            HelpText = "")]
        public string InputMode
        {
            get; set;
        }

        [Option(
            null, "room", Required = false,
            HelpText = "")]
        public string Room
        {
            get; set;
        }

        /// <summary>
        /// The library calls this when help is requested or parsing fails. It builds the usage
        /// text, adds the parse errors indented by two when there are any, and writes the errors
        /// indented by four to the error log on every call.
        /// </summary>
        [HelpOption]
        public string GetUsage()
        {
            var helpText = new HelpText
            {
                Heading = new HeadingInfo("MelleVo Explorer Editor"),
                Copyright = new CopyrightInfo("Example Studio", 2017),
                AdditionalNewLineAfterOption = true,
                AddDashesToOption = true
            };
            helpText.AddPreOptionsLine("Usage: MellevoExplorerEditor.exe ");
            helpText.AddOptions(this);

            if (LastPostParsingState.Errors.Count > 0)
            {
                var errorsHelpText = helpText.RenderParsingErrorsText(this, 2);
                if (!string.IsNullOrEmpty(errorsHelpText))
                {
                    helpText.AddPreOptionsLine(Environment.NewLine + "ERROR(S):");
                    helpText.AddPreOptionsLine(errorsHelpText);
                }
            }

            Log.Error(helpText.RenderParsingErrorsText(this, 4));

            return helpText;
        }
    }

    public static class TalsalioCommandLineParser
    {
        const string ArgErrorMessage = "Invalid arguments given";

        // Use lazy initialization so that it can be called from outside of Start() ie. for
        // apps that need SkyboxInputMode at initialization
        static TalsalioCommandLineOptions _options;

        /// <summary>
        /// True once ParseArgs has run, even if parsing failed, because the instance is stored
        /// before parsing.
        /// </summary>
        public static bool IsInitialized
        {
            get
            {
                return _options != null;
            }
        }

        public static TalsalioCommandLineOptions Options
        {
            get
            {
                // The first access parses the process arguments, and every later access returns
                // that same instance.
                if (_options == null)
                {
                    ParseArgs<TalsalioCommandLineOptions>();
                    Assert.IsNotNull(_options);
                }
                return _options;
            }
        }

        public static T ParseArgs<T>()
            where T : TalsalioCommandLineOptions, new()
        {
            // Guards against a second parse, so calling ParseArgs directly after Options has been
            // read fails this assertion.
            Assert.IsNull(_options);
            var options = new T();
            // The instance is stored before parsing, so Options and IsInitialized see it even when
            // the parser later reports failure.
            _options = options;

            // Collects the OptionAttribute of each instance property of T, so duplicate switch
            // names are rejected before any argument is parsed.
            var optionsList = typeof(T)
                .GetAllInstanceProperties()
                .SelectMany(x => x.AllAttributes())
                .OfType<OptionAttribute>()
                .ToList();

            Assert.That(optionsList.Select(x => x.ShortName).Where(y => y != null).GetDuplicates().IsEmpty(),
                "Found duplicate command line option");

            Assert.That(optionsList.Select(x => x.LongName).GetDuplicates().IsEmpty(),
                "Found duplicate command line option");

            // Switches match regardless of case, so projectKey and PROJECTKEY are the same option;
            // the library's own usage errors go to standard error.
            var parser = new global::CommandLine.CommandLineParser(new CommandLineParserSettings
            {
                CaseSensitive = false,
                MutuallyExclusive = false,
                HelpWriter = Console.Error
            });

            // As Environment.GetCommandLineArgs does, the executable path comes back as the first
            // element.
            var args = Environment.GetCommandLineArgs();

            Assert.IsNotNull(args);
            Log.Info("Received {0} command line arguments", args.Length);

            if (parser.ParseArguments(args, options))
            {
                // A successful parse still requires that no organization ID was supplied;
                // otherwise the generic argument error is raised.
                Assert.IsNull(options.OrgId, ArgErrorMessage);

                if (!String.IsNullOrEmpty(options.Project))
                {
                    options.Project = Path.GetFullPath(options.Project);
                }

                Log.Info("Successfully parsed arguments!");
            }
            else
            {
                Log.Error("Failed to parse arguments!");
                // On failure the application is asked to quit, but the partly filled options are
                // still returned to the caller.
                Application.Quit();
            }

            return options;
        }
    }
}
