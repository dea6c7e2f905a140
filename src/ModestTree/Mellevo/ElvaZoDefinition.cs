/*
 * Describes a skybox of one of seven kinds (four generated grids, cubic, panoramic or palette),
 * plus a nested serializer that stores only the settings struct for the active kind. Both methods
 * handle DisplayName and SkyboxType first, then branch on SkyboxType. The four grid kinds share
 * GeneratedSettings, and each other kind has its own struct. Blocks for inactive kinds are neither
 * written nor read, so their contents do not survive a round trip. A kind outside the switch,
 * including Invalid, throws in both directions.
 */
using System;
using ModestTree;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
	public class ElvaZoDefinition
	{
        public class Serializer : SerializerSimple<ElvaZoDefinition>
        {
            public override void SerializeContents ( ElvaZoDefinition value, ISerializationWriter writer )
            {
                writer.Write ("DisplayName", value.DisplayName);
                writer.Write ("SkyboxType", value.SkyboxType);

                // The four generated cases fall through to one body, so GeneratedSettings does not
                // record which grid shape was chosen; only SkyboxType carries that.
                switch ( value.SkyboxType )
                {
                    case SkyboxTypes.GeneratedRectangularGrid:
                    case SkyboxTypes.GeneratedSphericalSmoothGrid:
                    case SkyboxTypes.GeneratedSphericalFlatGrid:
                    case SkyboxTypes.GeneratedSphericalInvertedFlatGrid:
                        // Resolution is an int with no range check here, so zero or a negative
                        // number is written as it stands.
                        writer.Write ("Resolution", value.GeneratedSettings.Resolution);
                        writer.Write ("Color1", value.GeneratedSettings.Color1);
                        writer.Write ("Color2", value.GeneratedSettings.Color2);
                        writer.Write ("CornerStrength", value.GeneratedSettings.CornerStrength);
                        writer.Write ("Exposure", value.GeneratedSettings.Exposure);
                        writer.Write ("Rotation", value.GeneratedSettings.Rotation);
                        writer.Write ("ColorTint", value.GeneratedSettings.ColorTint);
                        break;
                    // The keys Exposure, Rotation and ColorTint reappear in several branches
                    // without clashing, because only one branch is written for each object.
                    case SkyboxTypes.Cubic:
                        writer.Write ("TopImage", value.CubicSettings.TopImage);
                        writer.Write ("BottomImage", value.CubicSettings.BottomImage);
                        writer.Write ("LeftImage", value.CubicSettings.LeftImage);
                        writer.Write ("RightImage", value.CubicSettings.RightImage);
                        writer.Write ("BackImage", value.CubicSettings.BackImage);
                        writer.Write ("FrontImage", value.CubicSettings.FrontImage);
                        writer.Write ("Exposure", value.CubicSettings.Exposure);
                        writer.Write ("Rotation", value.CubicSettings.Rotation);
                        writer.Write ("ColorTint", value.CubicSettings.ColorTint);
                        break;
                    // Unlike ElvaZo's PanoramicData, this block carries no mapping, image type or
                    // layout: only the asset Guid and the three shared display values.
                    case SkyboxTypes.Panoramic:
						writer.Write ("SourceAsset", value.PanoramicSettings.SourceAsset);
						writer.Write ("Exposure", value.PanoramicSettings.Exposure);
						writer.Write ("Rotation", value.PanoramicSettings.Rotation);
						writer.Write ("ColorTint", value.PanoramicSettings.ColorTint);
						break;
					case SkyboxTypes.Palette:
						writer.Write ("SourceImage", value.PaletteSettings.SourceImage);
						writer.Write ("UvOffset", value.PaletteSettings.UvOffset);
						writer.Write ("UvScale", value.PaletteSettings.UvScale);
						writer.Write ("Angle", value.PaletteSettings.Angle);
						break;
					default:
                        // Invalid has no case, so a freshly built ElvaZoDefinition, whose
                        // SkyboxType defaults to Invalid, throws here until a real kind is
                        // assigned.
                        throw Assert.CreateException("No serialization for for skybox type '{0}'", value.SkyboxType);
                }
            }

            public override void DeserializeContents ( ElvaZoDefinition value, int version, ISerializationReader reader )
            {
                value.DisplayName = reader.Read<string> ("DisplayName");
                // SkyboxType is read first because it selects which keys follow; a stored Invalid
                // or unknown kind throws below without reading the rest.
                value.SkyboxType = reader.Read<SkyboxTypes> ("SkyboxType");

                switch ( value.SkyboxType )
                {
                    case SkyboxTypes.GeneratedRectangularGrid:
                    case SkyboxTypes.GeneratedSphericalSmoothGrid:
                    case SkyboxTypes.GeneratedSphericalFlatGrid:
                    case SkyboxTypes.GeneratedSphericalInvertedFlatGrid:
                        // Each value is assigned directly into a member of the struct field; this
                        // works because GeneratedSettings is a field rather than a property.
                        value.GeneratedSettings.Resolution = reader.Read<int> ("Resolution");
                        value.GeneratedSettings.Color1 = reader.Read<Color> ("Color1");
                        value.GeneratedSettings.Color2 = reader.Read<Color> ("Color2");
                        value.GeneratedSettings.CornerStrength = reader.Read<float> ("CornerStrength");
                        value.GeneratedSettings.Exposure = reader.Read<float> ("Exposure");
                        value.GeneratedSettings.Rotation = reader.Read<float> ("Rotation");
                        value.GeneratedSettings.ColorTint = reader.Read<Color> ("ColorTint");
                        break;
                    case SkyboxTypes.Cubic:
                        value.CubicSettings.TopImage = reader.Read<Guid> ("TopImage");
                        value.CubicSettings.BottomImage = reader.Read<Guid> ("BottomImage");
                        value.CubicSettings.LeftImage = reader.Read<Guid> ("LeftImage");
                        value.CubicSettings.RightImage = reader.Read<Guid> ("RightImage");
                        value.CubicSettings.FrontImage = reader.Read<Guid> ("FrontImage");
                        value.CubicSettings.BackImage = reader.Read<Guid> ("BackImage");
                        value.CubicSettings.Exposure = reader.Read<float> ("Exposure");
                        value.CubicSettings.Rotation = reader.Read<float> ("Rotation");
                        value.CubicSettings.ColorTint = reader.Read<Color> ("ColorTint");
                        break;
                    case SkyboxTypes.Panoramic:
                        value.PanoramicSettings.SourceAsset = reader.Read<Guid> ("SourceAsset");
						value.PanoramicSettings.Exposure = reader.Read<float> ("Exposure");
						value.PanoramicSettings.Rotation = reader.Read<float> ("Rotation");
						value.PanoramicSettings.ColorTint = reader.Read<Color> ("ColorTint");
						break;
					case SkyboxTypes.Palette:
						value.PaletteSettings.SourceImage = reader.Read<Guid> ("SourceImage");
						value.PaletteSettings.UvOffset = reader.Read<Vector2> ("UvOffset");
						value.PaletteSettings.UvScale = reader.Read<float> ("UvScale");
						value.PaletteSettings.Angle = reader.Read<float> ("Angle");
						break;
					default:
                        // Reached for Invalid or for any integer outside the enum, after
                        // DisplayName and SkyboxType have already been assigned to value.
                        throw Assert.CreateException("No serialization for for skybox type '{0}'", value.SkyboxType);
                }
            }
        }

        public string DisplayName;
        /// <summary>
        /// Defaults to Invalid (value 0), which both serializer methods reject.
        /// </summary>
        public SkyboxTypes SkyboxType;
        public GeneratedData GeneratedSettings;
        public CubicData CubicSettings;
        public PanoramicData PanoramicSettings;
		public PaletteData PaletteSettings;

        public enum SkyboxTypes
        {
            /// <summary>
            /// As member 0, Invalid is what default(SkyboxTypes) gives, so an unset kind is never
            /// mistaken for a real one.
            /// </summary>
            Invalid,

            GeneratedRectangularGrid,
            GeneratedSphericalSmoothGrid,
            GeneratedSphericalFlatGrid,
            GeneratedSphericalInvertedFlatGrid,

            Cubic,
            Panoramic,
            Palette
        }

        /// <summary>
        /// Shared by all four Generated kinds; no values, including Resolution and CornerStrength,
        /// are checked when stored or read back.
        /// </summary>
        public struct GeneratedData
        {
            public int Resolution;
            public Color Color1;
            public Color Color2;
            public float CornerStrength;
            public float Exposure;
            public float Rotation;
            public Color ColorTint;
        }

        public struct CubicData
        {
            public Guid TopImage;
            public Guid BottomImage;
            public Guid LeftImage;
            public Guid RightImage;
            public Guid FrontImage;
            public Guid BackImage;
            public float Exposure;
            public float Rotation;
            public Color ColorTint;
        }

		public struct PanoramicData
		{
			public Guid SourceAsset;
			public float Exposure;
			public float Rotation;
			public Color ColorTint;
		}

		public struct PaletteData
		{
			public Guid SourceImage;
			public Vector2 UvOffset;
			public float UvScale;
			public float Angle;
		}
	}
}
