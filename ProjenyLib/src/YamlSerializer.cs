using System.IO;
using YamlDotNet.Serialization;

namespace ProjenyLib
{
	/// <summary>
	/// Reads and writes the settings files. Names are written as the properties are spelt;
	/// null values are left out so a written file only holds what was set.
	/// </summary>
	public static class YamlSerializer
	{
		/// <param name="ignoreUnmatched">When true, keys without a matching property are skipped;
		/// when false they are an error.</param>
		public static T Deserialize<T>(string yamlText, bool ignoreUnmatched = true)
		{
			var builder = new DeserializerBuilder();
			if (ignoreUnmatched)
			{
				builder = builder.IgnoreUnmatchedProperties();
			}
			try
			{
				return builder.Build().Deserialize<T>(yamlText);
			}
			catch (YamlDotNet.Core.YamlException e)
			{
				throw new ProjenyException($"Failed to read {typeof(T).Name} from yaml: {e.Message}", e);
			}
		}

		public static T DeserializeFile<T>(string path, bool ignoreUnmatched = true)
		{
			try
			{
				return Deserialize<T>(File.ReadAllText(path), ignoreUnmatched);
			}
			catch (ProjenyException e)
			{
				throw new ProjenyException($"'{path}': {e.Message}", e);
			}
		}

		public static string Serialize(object value)
		{
			return new SerializerBuilder()
				.ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
				.Build()
				.Serialize(value);
		}

		public static void SerializeFile<T>(string path, T value)
		{
			File.WriteAllText(path, Serialize(value));
		}
	}
}
