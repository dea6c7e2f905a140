using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjenyLib.Util
{
	/// <summary>
	/// Base of an argument set: the subclass lists its handlers, each answering to a long and a
	/// short name. A handler with a value takes the next argument; a flag takes none. An argument
	/// no handler knows, or a missing value, is an error naming the argument.
	/// </summary>
	public abstract class CommandLineArgs
	{
		protected CommandLineArgs()
		{
		}

		protected CommandLineArgs(string[] args)
		{
			var handlers = PopulateArgHandlers().Where(x => x != null).ToList();

			for (int i = 0; i < args.Length; i++)
			{
				var arg = args[i];
				var handler = handlers.FirstOrDefault(x => x.Matches(arg));

				if (handler == null)
				{
					throw new ProjenyException($"Unknown argument '{arg}'.");
				}

				if (handler.TakesValue)
				{
					if (i + 1 >= args.Length)
					{
						throw new ProjenyException($"Argument '{arg}' needs a value.");
					}
					handler.Apply(args[++i]);
				}
				else
				{
					handler.Apply(null);
				}
			}
		}

		protected abstract IEnumerable<ArgHandler> PopulateArgHandlers();

		public class ArgHandler
		{
			readonly Action<string> _onValue;
			readonly Action _onFlag;

			public ArgHandler(string argName, string shortName, string helpText, Action<string> onValue)
			{
				ArgName = argName;
				ShortName = shortName;
				HelpText = helpText;
				_onValue = onValue;
			}

			public ArgHandler(string argName, string shortName, string helpText, Action onFlag)
			{
				ArgName = argName;
				ShortName = shortName;
				HelpText = helpText;
				_onFlag = onFlag;
			}

			public string ArgName { get; }
			public string ShortName { get; }
			public string HelpText { get; }

			internal bool TakesValue => _onValue != null;

			internal bool Matches(string arg)
			{
				return arg == ArgName || (ShortName != null && arg == ShortName);
			}

			internal void Apply(string value)
			{
				if (_onValue != null)
					_onValue(value);
				else
					_onFlag();
			}
		}
	}
}
