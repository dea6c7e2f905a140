/*
 * Builds the shared CommandLineOptions on first use, from either the process arguments or, in a
 * web build, the page URL. Both sources are turned into an array whose index 1 holds the link or
 * the first real argument. A value in the product's link scheme, or any page URL in a WebGL
 * player, is parsed from its query string; anything else goes through the CommandLine library.
 * Deep-link parsing always replaces the stored options, while switch parsing runs only if no
 * options exist yet.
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
    public class CommandLineParser : ModestTree.Common.ICommandLineParser
    {
        const string ArgErrorMessage = "Invalid arguments given";

        readonly ModestTree.Common.ProductSceneSettings _productSettings;
        /// <summary>
        /// Null until a parse runs; IsParsingCompleted and the lazy Options getter both key off
        /// this.
        /// </summary>
        CommandLineOptions _options;

        public CommandLineParser(ModestTree.Common.ProductSceneSettings productSceneSettings)
        {
            _productSettings = productSceneSettings;
        }

        string[] Arguments
        {
            get
            {
                // A non-empty absoluteURL means the page URL is the input; the empty first slot
                // stands where the executable path sits in GetCommandLineArgs, so the URL is at
                // index 1 either way.
                if (!string.IsNullOrEmpty(Application.absoluteURL))
                {
                    return new string[] { "", Application.absoluteURL };
                }
                return Environment.GetCommandLineArgs();
            }
        }

        bool IsDeepLink(string[] arguments)
        {
            // WebGL uses a different variation of a deep link and is parsed using the url variables instead of
            // as commandline stdin, so we need to check it using a different method.
            if (UnityPlatformHelper.IsWebGL)
            {
                var queryParams = ParseQueryParams(Application.absoluteURL);
                if (arguments.Length == 2 && (arguments[1].StartsWith("http://") || arguments[1].StartsWith("https://")))
                {
                    return queryParams.ContainsKey("sharedlink") || queryParams.ContainsKey("projectid");
                }
                return false;
            }
            return arguments.Length == 2 && arguments[1].StartsWith($"{_productSettings.GetDeepLinkProtocol()}://");
        }

        public bool IsParsingCompleted => _options != null;

        public CommandLineOptionsBase Options
        {
            get
            {
                if (_options == null)
                {
                    ParseArgumentsIntoOptions(Arguments);
                }

                return _options;
            }
        }

        void ParseArgumentsIntoOptions(string[] arguments)
        {
            // A WebGL player outside the editor always takes the link path, so arguments must have
            // at least two elements here; the Arguments property gives that when the page URL is
            // set.
            if (IsDeepLink(arguments) || (UnityPlatformHelper.IsWebGL && !UnityPlatformHelper.IsEditor))
            {
                ParseDeepLink<CommandLineOptions>(arguments[1]);
            }
            else
            {
                // ParseArgs asserts that no options exist yet, so a second call with plain
                // switches keeps the first result rather than reparsing.
                if (_options == null)
                {
                    ParseArgs<CommandLineOptions>(arguments);
                }
            }
            Assert.IsNotNull(_options);
        }

        Dictionary<string, string> ParseQueryParams(string uri)
        {
            // Captures key=value pairs after ? or &. For "?Token=a%20b&x=1" it gives {"token":"a
            // b","x":"1"}. A pair with no '=' is skipped, and a repeated key keeps its last value.
            var queryParams = Regex.Matches(uri, @"[\?&](([^&=]+)=([^&=#]*))", RegexOptions.Compiled);
            var queryParameterDictionary = new Dictionary<string, string>();
            foreach (Match m in queryParams)
            {
                // The key is lowercased before it is unescaped, so "Token" and "TOKEN" both land
                // under "token".
                queryParameterDictionary[Uri.UnescapeDataString(m.Groups[2].Value.ToLower())] =
                    Uri.UnescapeDataString(m.Groups[3].Value);
            }
            return queryParameterDictionary;
        }

        public CommandLineOptions ParseDeepLink<T>(string deepLink)
        {
            // A new instance is stored before any checks, so even the error branch leaves
            // non-null, empty options behind.
            _options = new CommandLineOptions();

            var destinationUri = new Uri(deepLink);
            Log.Info("Parsing deep link '{0}'", destinationUri.GetLeftPart(UriPartial.Path));
            if (destinationUri.Scheme == _productSettings.GetDeepLinkProtocol())
            {
                _options.IsDeepLink = true;
                _options.DeepLinkHost = UrlUtil.JoinSplitUrl("https://", destinationUri.Host);
                // Uri gives -1 when the link names no port; a given port is only warned about and
                // left out of DeepLinkHost.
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
            else if (UnityPlatformHelper.IsWebGL)
            {
                _options.OptionsDictionary = ParseQueryParams(destinationUri.Query);
                if (_options.OptionsDictionary.ContainsKey("sharedlink"))
                {
                    _options.IsDeepLink = true;
                }

                // Extract base url: http://localhost:8080/file/client/MELLEVO/index.html?param1=value -> http://localhost:8080
                if (destinationUri.Host == "localhost")
                {
                    _options.DeepLinkHost = "http://localhost";
                }
                else
                {
                    _options.DeepLinkHost = "https://" + destinationUri.Host;
                }
                _options.OptionsDictionary = ParseQueryParams(destinationUri.Query);
                Log.Info("Setting api server to {0}", _options.DeepLinkHost);
                // Overwrites any "server" query value, so code that reads the dictionary always
                // gets the host the page was served from.
                _options.OptionsDictionary["server"] = _options.DeepLinkHost;
                if (_options.OptionsDictionary.ContainsKey("token"))
                {
                    _options.AuthToken = _options.OptionsDictionary["token"];
                }
            }
            else
            {
                // Any other scheme outside WebGL leaves the empty options from the top of the
                // method in place.
                Log.Error("Illegal URI Scheme Protocol for the Deep Link, expected '{0}' but found '{1}'", _productSettings.GetDeepLinkProtocol(), destinationUri.Scheme);
            }

            return _options;
        }

        /// <summary>
        /// Lets a caller inspect a link without committing to it: with replaceOptions false the
        /// stored options go back to what they were, while the new ones are still returned.
        /// </summary>
        public CommandLineOptions ParseDeepLink(string deepLink, bool replaceOptions)
        {
            var previous = _options;
            var options = ParseDeepLink<CommandLineOptions>(deepLink);
            if (!replaceOptions)
            {
                _options = previous;
            }
            return options;
        }

        public void ParseArguments()
        {
            ParseArgumentsIntoOptions(Arguments);
        }

        public void ParseArguments(string[] arguments)
        {
            ParseArgumentsIntoOptions(arguments);
        }

        /// <summary>
        /// Callable once per instance because of the null assertion; the new instance is stored
        /// before parsing, so even a failed parse leaves it as the options.
        /// </summary>
        public T ParseArgs<T>(string[] arguments) where T : CommandLineOptions, new()
        {
            Assert.IsNull(_options);

            var result = new T();
            _options = result;

            var options = typeof(T).GetAllInstanceProperties()
                .SelectMany(x => x.AllAttributes())
                .OfType<OptionAttribute>().ToList();

            // Null short names are skipped because several long-only options share them; long
            // names are all compared.
            Assert.That(options.Select(x => x.ShortName).Where(y => y != null).GetDuplicates().IsEmpty(),
                "Found duplicate command line option");

            Assert.That(options.Select(x => x.LongName).GetDuplicates().IsEmpty(),
                "Found duplicate command line option");

            var parser = new global::CommandLine.CommandLineParser(new CommandLineParserSettings
            {
                CaseSensitive = false,
                MutuallyExclusive = false,
                HelpWriter = Console.Error,
                IgnoreUnknownArguments = true
            });

            Assert.IsNotNull(arguments);
            Log.Info("Received {0} command line arguments", arguments.Length);

            if (parser.ParseArguments(arguments, result))
            {
                if (!string.IsNullOrEmpty(result.Project))
                {
                    result.Project = Path.GetFullPath(result.Project);
                }

                Log.Info("Successfully parsed arguments!");
            }
            else
            {
                Log.Error("Failed to parse arguments!");
                // The partly filled result is still returned after the quit is requested.
                Application.Quit();
            }

            return result;
        }
    }
}
