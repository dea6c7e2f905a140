/*
 * Editor replacement for the runtime parser. Its input is one serialized string, placed at index 1
 * as if it were the only argument after the executable path. A value in the product's link scheme
 * is parsed from its query, with no WebGL handling; anything else goes through the CommandLine
 * library. Duplicate option names throw instead of asserting, and a failed parse only logs instead
 * of quitting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CommandLine;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class EditorCommandLineParser : ModestTree.Common.ICommandLineParser
    {
        readonly ModestTree.Common.ProductSceneSettings _productSettings;
        readonly Settings _settings;
        CommandLineOptions _options;

        public EditorCommandLineParser(ModestTree.Common.ProductSceneSettings productSceneSettings, Settings settings)
        {
            _productSettings = productSceneSettings;
            _settings = settings;
        }

        public bool IsParsingCompleted => _options != null;

        public CommandLineOptionsBase Options
        {
            get
            {
                if (_options == null)
                {
                    ParseArguments();
                }

                return _options;
            }
        }

        public void ParseArguments()
        {
            ParseArgumentsIntoOptions(new string[] {string.Empty, _settings.Arguments});
        }

        public void ParseArguments(string[] arguments)
        {
            ParseArgumentsIntoOptions(arguments);
        }

        void ParseArgumentsIntoOptions(string[] arguments)
        {
            if (IsDeepLink(arguments))
            {
                ParseDeepLink(arguments[1]);
            }
            else
            {
                // A second call with plain switches keeps the first result, matching the runtime
                // parser.
                if (_options == null)
                {
                    ParseArgs(arguments);
                }
            }
        }

        bool IsDeepLink(string[] arguments)
        {
            // Only the product scheme counts; a page URL is not treated as a deep link here.
            return arguments.Length == 2 && arguments[1].StartsWith($"{_productSettings.GetDeepLinkProtocol()}://");
        }

        Dictionary<string, string> ParseQueryParams(string uri)
        {
            var queryParams = Regex.Matches(uri, @"[\?&](([^&=]+)=([^&=#]*))", RegexOptions.Compiled);
            var queryParameterDictionary = new Dictionary<string, string>();
            foreach (Match m in queryParams)
            {
                // Add throws ArgumentException on a repeated key, so "?a=1&A=2" fails here after
                // lowercasing, where the runtime parser keeps the last value.
                queryParameterDictionary.Add(
                    Uri.UnescapeDataString(m.Groups[2].Value.ToLower()),
                    Uri.UnescapeDataString(m.Groups[3].Value));
            }
            return queryParameterDictionary;
        }

        /// <summary>
        /// The stored options are replaced first, so a link in another scheme leaves them empty
        /// apart from the logged error.
        /// </summary>
        void ParseDeepLink(string deepLink)
        {
            _options = new CommandLineOptions();
            var destinationUri = new Uri(deepLink);
            Log.Info("Parsing deep link '{0}'", destinationUri.GetLeftPart(UriPartial.Path));
            if (destinationUri.Scheme == _productSettings.GetDeepLinkProtocol())
            {
                _options.IsDeepLink = true;
                _options.DeepLinkHost = UrlUtil.JoinSplitUrl("https://", destinationUri.Host);
                if (destinationUri.Port != -1)
                {
                    Log.Warn("Deep Link does not support protocol numbers, unexpected '{0}'", destinationUri.Port);

                }
                _options.OptionsDictionary = ParseQueryParams(destinationUri.Query);
                if (_options.OptionsDictionary.ContainsKey("token"))
                {
                    _options.AuthToken = _options.OptionsDictionary["token"];
                }
            }
            else
            {
                Log.Error($"Illegal URI Scheme Protocol for the Deep Link, expected '{_productSettings.GetDeepLinkProtocol()}' but found '{destinationUri.Scheme}'");
            }
        }

        /// <summary>
        /// With replaceOptions false the previous options are put back, and the parsed ones are
        /// only returned to the caller.
        /// </summary>
        public CommandLineOptions ParseDeepLink(string deepLink, bool replaceOptions)
        {
            var previous = _options;
            ParseDeepLink(deepLink);
            var options = _options;
            if (!replaceOptions)
            {
                _options = previous;
            }
            return options;
        }

        void ParseArgs(string[] arguments)
        {
            // Builds a new instance on every call; unlike the runtime parser there is no assertion
            // that options were empty.
            _options = new CommandLineOptions();
            var options = typeof(CommandLineOptions).GetAllInstanceProperties()
                .SelectMany(x => x.AllAttributes())
                .OfType<OptionAttribute>().ToList();

            var shortNameDuplicates = options.Select(x => x.ShortName).Where(y => y != null).GetDuplicates();
            if (!shortNameDuplicates.IsEmpty())
            {
                // The message names every duplicated name, e.g. "p, t" when two options share each
                // of those short names.
                var errors = String.Join(", ", shortNameDuplicates);
                throw new Exception($"Found duplicate command line option: {errors}");
            }

            var longNameDuplicates = options.Select(x => x.LongName).GetDuplicates();
            if (!longNameDuplicates.IsEmpty())
            {
                var errors = String.Join(", ", longNameDuplicates);
                throw new Exception($"Found duplicate command line option: {errors}");
            }

            var parser = new global::CommandLine.CommandLineParser(new CommandLineParserSettings
            {
                CaseSensitive = false,
                MutuallyExclusive = false,
                HelpWriter = Console.Error,
                IgnoreUnknownArguments = true
            });
            
            Log.Info($"Received {arguments.Length} command line arguments");
            if (parser.ParseArguments(arguments, _options))
            {
                if (!string.IsNullOrEmpty(_options.Project))
                {
                    _options.Project = Path.GetFullPath(_options.Project);
                }
                Log.Info("Successfully parsed arguments!");
            }
            else
            {
                // Parsing does not stop the editor; the partly filled options remain stored.
                Log.Error("Failed to parse arguments!");
            }
        }

        /// <summary>
        /// Serializable so the argument string can be set as data and supplied to the constructor.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public string Arguments;
        }
    }
}
