using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ProjenyLib
{
	/// <summary>
	/// Named values for bracketed variables such as "[ProjectRoot]". A context holds its own values
	/// and the sources it was chained to; the values added last win, so a package's variables sit on
	/// top of its project's, and those on top of the Projeny.yaml ones.
	/// </summary>
	public class VarManager : IVarSource
	{
		static readonly Regex VarRegex = new Regex(@"\[(?<name>[A-Za-z_][A-Za-z0-9_]*)\]");
		const int MaxDepth = 50;

		readonly Dictionary<string, string> _values = new Dictionary<string, string>();
		readonly List<IVarSource> _children = new List<IVarSource>();

		public void Add(string key, string value)
		{
			if (_values.ContainsKey(key))
			{
				throw new ProjenyException($"Variable '{key}' is already defined.");
			}
			_values.Add(key, value);
		}

		public void AddChild(IVarSource source)
		{
			Assert.IsNotNull(source);
			_children.Add(source);
		}

		public void TryAddChild(IVarSource source)
		{
			if (source != null)
			{
				_children.Add(source);
			}
		}

		public bool ContainsKey(string key)
		{
			return TryGetValue(key, out _);
		}

		public bool TryGetValue(string key, out string value)
		{
			if (_values.TryGetValue(key, out value))
			{
				return true;
			}
			for (int i = _children.Count - 1; i >= 0; i--)
			{
				if (_children[i].TryGetValue(key, out value))
				{
					return true;
				}
			}
			value = null;
			return false;
		}

		public IEnumerable<string> EnumerateKeys()
		{
			var seen = new HashSet<string>();
			foreach (var key in _values.Keys)
			{
				if (seen.Add(key))
					yield return key;
			}
			for (int i = _children.Count - 1; i >= 0; i--)
			{
				foreach (var key in _children[i].EnumerateKeys())
				{
					if (seen.Add(key))
						yield return key;
				}
			}
		}

		/// <summary>
		/// Replaces every "[Name]" until none is left. placeholders are name/value pairs
		/// ("Platform", "Windows", ...) that take precedence over the variables. An unknown name
		/// throws, naming the variable and the text.
		/// </summary>
		public string Expand(string text, string[] placeholders = null)
		{
			Dictionary<string, string> extra = null;
			if (placeholders != null)
			{
				Assert.That(placeholders.Length % 2 == 0, "Placeholders must come in name/value pairs.");
				extra = new Dictionary<string, string>();
				for (int i = 0; i < placeholders.Length; i += 2)
				{
					extra[placeholders[i]] = placeholders[i + 1];
				}
			}
			return ExpandCore(text, extra);
		}

		internal string ExpandCore(string text, IDictionary<string, string> placeholders)
		{
			if (string.IsNullOrEmpty(text))
			{
				return text;
			}

			var result = text;
			for (int depth = 0; VarRegex.IsMatch(result); depth++)
			{
				if (depth > MaxDepth)
				{
					throw new ProjenyException($"Variables in '{text}' refer to each other without end.");
				}
				result = VarRegex.Replace(result, m => Lookup(m.Groups["name"].Value, placeholders, text));
			}
			return result;
		}

		/// <summary>
		/// Expand, then make the path full with forward and back slashes unified.
		/// </summary>
		public string ExpandPath(string path, string[] placeholders = null)
		{
			var expanded = Expand(path, placeholders);
			if (string.IsNullOrEmpty(expanded))
			{
				return expanded;
			}
			return Path.GetFullPath(expanded.Replace('\\', '/'));
		}

		string Lookup(string name, IDictionary<string, string> placeholders, string text)
		{
			if (placeholders != null && placeholders.TryGetValue(name, out var placeholder))
			{
				return placeholder;
			}
			if (TryGetValue(name, out var value))
			{
				return value;
			}
			throw new ProjenyException($"Unknown variable '[{name}]' in '{text}'.");
		}
	}

	public static class VarManagerExtensions
	{
		/// <summary>
		/// Chains a plain dictionary (PathVars of a yaml file); null adds nothing.
		/// </summary>
		public static void TryAddChild(this VarManager vars, Dictionary<string, string> values)
		{
			if (values != null)
			{
				vars.AddChild(new DictionaryVarSource(values));
			}
		}

		public static string Expand(this VarManager vars, string text, Dictionary<string, string> placeholders)
		{
			return vars.ExpandCore(text, placeholders);
		}

		class DictionaryVarSource : IVarSource
		{
			readonly Dictionary<string, string> _values;

			public DictionaryVarSource(Dictionary<string, string> values)
			{
				_values = values;
			}

			public bool TryGetValue(string key, out string value)
			{
				return _values.TryGetValue(key, out value);
			}

			public IEnumerable<string> EnumerateKeys()
			{
				return _values.Keys;
			}
		}
	}
}
