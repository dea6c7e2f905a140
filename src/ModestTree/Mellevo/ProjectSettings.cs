/*
 * Holds a project's platform list and texture settings, with a serializer for both; Initialize
 * builds a default texture entry for each platform.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
	public class ProjectSettings
	{
		public readonly string DEFAULT_SETTINGS_FILE_NAME = "Project.settings";

		public ProjectSettings()
		{
		}

		public class Serializer : SerializerSimple<ProjectSettings>
		{
			public override void SerializeContents (ProjectSettings value, ISerializationWriter writer)
			{
				writer.Write ("Platforms", value.Platforms);
				writer.Write ("TextureSettings", value.TextureSettings);
			}

			public override void DeserializeContents (ProjectSettings value, int version, ISerializationReader reader)
			{
				value.Platforms = reader.Read<List<string>> ("Platforms");
				value.TextureSettings = reader.Read<TextureSettings> ("TextureSettings");
			}
		}

		/// <summary>
		/// Keeps the caller's list reference, then adds one default PlatformSettings per name; a
		/// null list throws, and a repeated name makes Dictionary.Add throw.
		/// </summary>
		public void Initialize(List<string> platforms)
		{
			this.Platforms = platforms;
			this.TextureSettings = new TextureSettings ();
			foreach (var platform in this.Platforms) {
				this.TextureSettings.TexturePlatformSettings.Add (platform, new TextureSettings.PlatformSettings ());
			}
		}

		/// <summary>
		/// Both properties are null until Initialize or deserialization sets them.
		/// </summary>
		public List<string> Platforms { get; set; }
		public TextureSettings TextureSettings { get; set; }
	}
}
