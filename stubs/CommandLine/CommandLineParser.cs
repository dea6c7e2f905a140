// Stand-in of the command-line parser library's 1.9 API (namespace CommandLine): parses the
// arguments into the [Option] properties of an options object. Short switches (-p value, -pvalue,
// grouped bool switches -bx), long switches (--project value, --project=value), bool switches set
// by their presence, values converted to the property's type; arguments that are no switch are
// skipped; a missing required switch, a bad value or (unless ignored) an unknown switch fails it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommandLine
{
    public class CommandLineParserSettings
    {
        public CommandLineParserSettings()
        {
            CaseSensitive = true;
        }

        public bool CaseSensitive { get; set; }
        /// <summary>
        /// This stub never reads MutuallyExclusive, so nothing enforces it. In the library, the
        /// setting turns on the check that no two options from the same mutually exclusive set are
        /// given together.
        /// </summary>
        public bool MutuallyExclusive { get; set; }
        public bool IgnoreUnknownArguments { get; set; }
        public TextWriter HelpWriter { get; set; }
    }

    public class PostParsingState
    {
        public PostParsingState()
        {
            Errors = new List<ParsingError>();
        }

        public List<ParsingError> Errors { get; private set; }
    }

    public class ParsingError
    {
        public ParsingError(string shortName, string longName, string problem)
        {
            ShortName = shortName;
            LongName = longName;
            Problem = problem;
        }

        public string ShortName { get; private set; }
        public string LongName { get; private set; }
        public string Problem { get; private set; }
    }

    public class CommandLineParser
    {
        readonly CommandLineParserSettings _settings;

        public CommandLineParser()
            : this(new CommandLineParserSettings())
        {
        }

        public CommandLineParser(CommandLineParserSettings settings)
        {
            _settings = settings ?? new CommandLineParserSettings();
        }

        class Target
        {
            public OptionAttribute Option;
            public MemberInfo Member;

            public Type Type
            {
                get
                {
                    var property = Member as PropertyInfo;
                    return property != null ? property.PropertyType : ((FieldInfo)Member).FieldType;
                }
            }

            public void Set(object options, object value)
            {
                var property = Member as PropertyInfo;
                if (property != null)
                {
                    property.SetValue(options, value, null);
                }
                else
                {
                    ((FieldInfo)Member).SetValue(options, value);
                }
            }
        }

        public bool ParseArguments(string[] args, object options)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            var state = new PostParsingState();
            var optionsBase = options as CommandLineOptionsBase;
            if (optionsBase != null)
            {
                optionsBase.LastPostParsingState = state;
            }

            var type = options.GetType();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            var targets = type.GetProperties(flags).Cast<MemberInfo>()
                .Concat(type.GetFields(flags))
                .Select(m => new Target { Member = m, Option = (OptionAttribute)Attribute.GetCustomAttribute(m, typeof(OptionAttribute)) })
                .Where(t => t.Option != null)
                .ToList();

            var helpMethod = type.GetMethods(flags)
                .FirstOrDefault(m => Attribute.IsDefined(m, typeof(HelpOptionAttribute)));
            var helpName = helpMethod == null ? null
                : ((HelpOptionAttribute)Attribute.GetCustomAttribute(helpMethod, typeof(HelpOptionAttribute))).LongName;

            var comparison = _settings.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var given = new HashSet<Target>();
            var helpAsked = false;

            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];

                if (arg == null || arg.Length < 2 || arg[0] != '-' || arg == "--")
                {
                    continue;
                }

                if (arg.StartsWith("--"))
                {
                    var name = arg.Substring(2);
                    string value = null;
                    var equals = name.IndexOf('=');
                    if (equals >= 0)
                    {
                        value = name.Substring(equals + 1);
                        name = name.Substring(0, equals);
                    }

                    if (helpName != null && string.Equals(name, helpName, comparison))
                    {
                        helpAsked = true;
                        continue;
                    }

                    var target = targets.FirstOrDefault(t => t.Option.LongName != null && string.Equals(t.Option.LongName, name, comparison));
                    if (target == null)
                    {
                        if (!_settings.IgnoreUnknownArguments)
                        {
                            state.Errors.Add(new ParsingError(null, name, "is unknown"));
                        }
                        continue;
                    }

                    if (value == null && !IsSwitch(target))
                    {
                        if (i + 1 < args.Length)
                        {
                            value = args[++i];
                        }
                    }
                    Assign(options, target, value, state, given);
                    continue;
                }

                for (int j = 1; j < arg.Length; j++)
                {
                    var letter = arg.Substring(j, 1);
                    var target = targets.FirstOrDefault(t => t.Option.ShortName != null && string.Equals(t.Option.ShortName, letter, comparison));
                    if (target == null)
                    {
                        if (!_settings.IgnoreUnknownArguments)
                        {
                            state.Errors.Add(new ParsingError(letter, null, "is unknown"));
                        }
                        break;
                    }

                    if (IsSwitch(target))
                    {
                        Assign(options, target, null, state, given);
                        continue;
                    }

                    // The rest of the token is the value (-pvalue), else the next argument.
                    string value = null;
                    if (j + 1 < arg.Length)
                    {
                        value = arg.Substring(j + 1);
                    }
                    else if (i + 1 < args.Length)
                    {
                        value = args[++i];
                    }
                    Assign(options, target, value, state, given);
                    break;
                }
            }

            foreach (var target in targets.Where(t => t.Option.Required && !given.Contains(t)))
            {
                state.Errors.Add(new ParsingError(target.Option.ShortName, target.Option.LongName, "is required but missing"));
            }

            if (state.Errors.Count == 0 && !helpAsked)
            {
                return true;
            }

            if (helpMethod != null && _settings.HelpWriter != null)
            {
                _settings.HelpWriter.Write(Convert.ToString(helpMethod.Invoke(options, null), CultureInfo.InvariantCulture));
            }
            return false;
        }

        static bool IsSwitch(Target target)
        {
            return target.Type == typeof(bool);
        }

        void Assign(object options, Target target, string value, PostParsingState state, HashSet<Target> given)
        {
            object converted;
            if (!TryConvert(value, target.Type, out converted))
            {
                state.Errors.Add(new ParsingError(target.Option.ShortName, target.Option.LongName, "has a bad value"));
                return;
            }
            target.Set(options, converted);
            given.Add(target);
        }

        bool TryConvert(string value, Type type, out object converted)
        {
            converted = null;

            if (type == typeof(bool) && value == null)
            {
                converted = true;
                return true;
            }
            if (value == null)
            {
                return false;
            }

            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (underlying == typeof(string))
                {
                    converted = value;
                }
                else if (underlying.IsEnum)
                {
                    converted = Enum.Parse(underlying, value, !_settings.CaseSensitive);
                }
                else
                {
                    converted = Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }
    }
}
