/*
 * Holds a grayscale-alpha flag and a map from platform name to PlatformSettings, whose max texture
 * size defaults to 1024. The serializer writes the dictionary as a list of key-value pairs and
 * rebuilds it with ToDictionary on read.
 */
using System.Collections.Generic;
using ModestTree.Util;
using System.Linq;

namespace ModestTree.Mellevo
{
	public class TextureSettings
	{
		public class PlatformSettings
		{
			public class Serializer : SerializerSimple<PlatformSettings>
			{
				public override void SerializeContents (PlatformSettings value, ISerializationWriter writer)
				{
					writer.Write ("MaxTextureSize", value.MaxTextureSize);
				}

				public override void DeserializeContents (PlatformSettings value, int version, ISerializationReader reader)
				{
					// Sets the field directly; any int read is accepted, with no positive-range
					// check.
					value._maxTextureSize = reader.Read<int> ("MaxTextureSize");
				}
			}

			public int MaxTextureSize { get { return _maxTextureSize; } set { _maxTextureSize = value; } }
			/// <summary>
			/// The nested class can read the outer class's private const, so each new
			/// PlatformSettings starts at 1024.
			/// </summary>
			private int _maxTextureSize = MaxTextureSize_Default;
		}

		public class Serializer : SerializerSimple<TextureSettings>
		{
			public override void SerializeContents (TextureSettings value, ISerializationWriter writer)
			{
				writer.Write ("AlphaFromGrayscale", value._alphaFromGrayscale);
				writer.Write ("TextureSettings.PlatformSettings", value._texturePlatformSettings.ToList());
			}

			public override void DeserializeContents (TextureSettings value, int version, ISerializationReader reader)
			{
				value._alphaFromGrayscale = reader.Read<bool> ("AlphaFromGrayscale");
				// ToDictionary throws if the stored list holds the same platform key twice.
				value._texturePlatformSettings = reader.Read<List<KeyValuePair<string, PlatformSettings>>>("TextureSettings.PlatformSettings").ToDictionary(x => x.Key, x => x.Value);
			}
		}

		private const int MaxTextureSize_Default = 1024;

		private bool _alphaFromGrayscale = false;

		public bool AlphaFromGrayscale
		{
			get { return _alphaFromGrayscale; }
			set { _alphaFromGrayscale = value; }
		}

		public Dictionary<string, PlatformSettings> TexturePlatformSettings { get { return _texturePlatformSettings; } }
		Dictionary<string, PlatformSettings> _texturePlatformSettings = new Dictionary<string, PlatformSettings>();

	}
}
