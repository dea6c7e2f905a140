// Stand-in of the command-line parser library's 1.9 API (namespace CommandLine.Text): builds the
// usage text from a heading, a copyright line, lines before the options, and the [Option] list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine.Text
{
    public class HeadingInfo
    {
        readonly string _programName;

        public HeadingInfo(string programName)
        {
            _programName = programName;
        }

        public override string ToString()
        {
            return _programName;
        }

        public static implicit operator string(HeadingInfo info)
        {
            return info == null ? null : info.ToString();
        }
    }

    public class CopyrightInfo
    {
        readonly string _author;
        readonly int _year;

        public CopyrightInfo(string author, int year)
        {
            _author = author;
            _year = year;
        }

        public override string ToString()
        {
            return string.Format("Copyright (C) {0} {1}", _year, _author);
        }

        public static implicit operator string(CopyrightInfo info)
        {
            return info == null ? null : info.ToString();
        }
    }

    public class HelpText
    {
        readonly List<string> _preOptionsLines = new List<string>();
        readonly StringBuilder _options = new StringBuilder();

        public string Heading { get; set; }
        public string Copyright { get; set; }
        public bool AdditionalNewLineAfterOption { get; set; }
        public bool AddDashesToOption { get; set; }

        public void AddPreOptionsLine(string value)
        {
            _preOptionsLines.Add(value);
        }

        public void AddOptions(object options)
        {
            var members = options.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance);
            foreach (var member in members)
            {
                var option = (OptionAttribute)Attribute.GetCustomAttribute(member, typeof(OptionAttribute));
                if (option == null)
                {
                    continue;
                }

                var names = new List<string>();
                if (option.ShortName != null)
                {
                    names.Add((AddDashesToOption ? "-" : "") + option.ShortName);
                }
                if (option.LongName != null)
                {
                    names.Add((AddDashesToOption ? "--" : "") + option.LongName);
                }

                _options.Append("  ").Append(string.Join(", ", names).PadRight(30));
                if (option.Required)
                {
                    _options.Append("Required. ");
                }
                _options.Append(option.HelpText).Append(Environment.NewLine);
                if (AdditionalNewLineAfterOption)
                {
                    _options.Append(Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// One line per error of the options object's last parse, indented by the given spaces.
        /// </summary>
        public string RenderParsingErrorsText(CommandLineOptionsBase options, int indent)
        {
            var state = options == null ? null : options.LastPostParsingState;
            if (state == null || state.Errors.Count == 0)
            {
                return string.Empty;
            }

            var text = new StringBuilder();
            foreach (var error in state.Errors)
            {
                var names = new[] { error.ShortName == null ? null : "-" + error.ShortName, error.LongName == null ? null : "--" + error.LongName };
                text.Append(new string(' ', indent))
                    .Append(string.Join("/", names.Where(x => x != null)))
                    .Append(" option ").Append(error.Problem).Append('.')
                    .Append(Environment.NewLine);
            }
            return text.ToString();
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(Heading))
            {
                text.Append(Heading).Append(Environment.NewLine);
            }
            if (!string.IsNullOrEmpty(Copyright))
            {
                text.Append(Copyright).Append(Environment.NewLine);
            }
            foreach (var line in _preOptionsLines)
            {
                text.Append(line).Append(Environment.NewLine);
            }
            text.Append(Environment.NewLine).Append(_options);
            return text.ToString();
        }

        public static implicit operator string(HelpText info)
        {
            return info == null ? null : info.ToString();
        }
    }
}
