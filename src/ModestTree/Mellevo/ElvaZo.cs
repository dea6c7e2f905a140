/*
 * Holds a named skybox description with one active settings block, chosen by SkyboxType, plus a
 * nested serializer that writes and reads it. Only the block that matches SkyboxType passes
 * through the writer and reader. The other block is left untouched, so after deserialization it
 * keeps whatever the instance already held. Writing and reading follow the same key list for each
 * type, so a field added to one method must also be added to the other.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
	public class ElvaZo
	{
		public class Serializer : SerializerSimple<ElvaZo>
		{
			public override void SerializeContents ( ElvaZo value, ISerializationWriter writer )
			{
				writer.Write ("DisplayName", value.DisplayName);
				writer.Write ("SkyboxType", value.SkyboxType);

				// The switch also decides what is stored: a Palette value writes none of
				// PanoramicSettings, so its panoramic fields are lost on a round trip.
				switch (value.SkyboxType)
				{
				case SkyboxTypes.Panoramic:
					writer.Write ("SourceAsset", value.PanoramicSettings.SourceAsset);
                    writer.Write ("Mapping", value.PanoramicSettings.Mapping);
                    writer.Write ("Exposure", value.PanoramicSettings.Exposure);
				    writer.Write ("Rotation", value.PanoramicSettings.Rotation);
					writer.Write ("ColorTint", value.PanoramicSettings.ColorTint);
                    writer.Write("ImageType", value.PanoramicSettings.ImageType);
                    writer.Write("Layout", value.PanoramicSettings.Layout);
                    break;
				case SkyboxTypes.Palette:
					writer.Write ("SourceImage", value.PaletteSettings.SourceImage);
					writer.Write ("UvOffset", value.PaletteSettings.UvOffset);
					writer.Write ("UvScale", value.PaletteSettings.UvScale);
					writer.Write ("Angle", value.PaletteSettings.Angle);
					break;
				default:
					// Both declared members have cases, so this is reached only by a SkyboxType
					// cast from an integer outside them.
					throw Assert.CreateException("No serialization for for skybox type '{0}'", value.SkyboxType);
				}
			}

			public override void DeserializeContents ( ElvaZo value, int version, ISerializationReader reader )
			{
				value.DisplayName = reader.Read<string> ("DisplayName");
				// SkyboxType must be read before the switch, because it picks which keys follow.
				value.SkyboxType = reader.Read<SkyboxTypes> ("SkyboxType");

				switch ( value.SkyboxType )
				{
				case SkyboxTypes.Panoramic:
					value.PanoramicSettings.SourceAsset = reader.Read<Guid> ("SourceAsset");
                    value.PanoramicSettings.Mapping = reader.Read<Mappings> ("Mapping");
                    value.PanoramicSettings.Exposure = reader.Read<float> ("Exposure");
                    value.PanoramicSettings.Rotation = reader.Read<float> ("Rotation");
                    value.PanoramicSettings.ColorTint = reader.Read<Color> ("ColorTint");
                    value.PanoramicSettings.ImageType = reader.Read<ImageTypes>("ImageType");
                    value.PanoramicSettings.Layout = reader.Read<Layouts>("Layout");
                    break;
				case SkyboxTypes.Palette:
					value.PaletteSettings.SourceImage = reader.Read<Guid> ("SourceImage");
					value.PaletteSettings.UvOffset = reader.Read<Vector2> ("UvOffset");
					value.PaletteSettings.UvScale = reader.Read<float> ("UvScale");
					value.PaletteSettings.Angle = reader.Read<float> ("Angle");
					break;
				default:
					// As in the writer, only an integer cast to SkyboxTypes outside the two
					// members lands here, and the remaining keys go unread.
					throw Assert.CreateException("No serialization for for skybox type '{0}'", value.SkyboxType);
				}
			}
		}

		public string DisplayName;
		public SkyboxTypes SkyboxType;
		/// <summary>
		/// These are fields, not properties, so the deserializer can assign struct members in
		/// place; a property would return a copy and such assignments would not be allowed.
		/// </summary>
		public PanoramicData PanoramicSettings;
		public PaletteData PaletteSettings;

        public enum ImageTypes
        {
            Full,
            Half,
        }

        public enum Layouts
        {
            None,
            SideBySide,
            OverUnder
        }

        public enum Mappings
        {
            SixFrame,
            LatitudeLongitude,
        }

        /// <summary>
        /// Panoramic is member 0, so a new ElvaZo starts as Panoramic with a zeroed
        /// PanoramicSettings; unlike ElvaZoDefinition's enum, there is no Invalid entry.
        /// </summary>
        public enum SkyboxTypes
        {
            Panoramic,
            Palette
        }

        public struct PaletteData
        {
            public Guid SourceImage;
            public Vector2 UvOffset;
            public float UvScale;
            public float Angle;
        }

        public struct PanoramicData
        {
            public Guid SourceAsset;
            public Mappings Mapping;
            public float Exposure;
            public float Rotation;
            public Color ColorTint;
            public ImageTypes ImageType;
            public Layouts Layout;
        }
	}
}
