/*
 * Holds media playback and layout settings whose fields are mostly nullable, where null means "not
 * set here", and lets them be merged, duplicated, filled with defaults, compared, hashed and
 * serialized. Apply overlays only the set fields of another instance, and DuplicateData copies
 * through Apply. The two Populate methods give every nullable field a concrete value from a source
 * or from Defaults. The nested Serializer writes each field by name and reads back only those the
 * stored version contains, leaving the rest null.
 */
using System;
using ModestTree;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class MediaSettings : ILocalizableData<MediaSettings>
    {
        /// <summary>
        /// Not nullable; Apply copies it from the other instance, but neither Populate method
        /// touches it.
        /// </summary>
        public Guid Id;
        public string MediaSettingsId;
        /// <summary>
        /// In all nullable fields below, null means "no value": Apply treats it as "keep mine" and
        /// the Populate methods replace it with the matching Defaults entry.
        /// </summary>
        public Guid? FileId;
        public double? Start;
        public double? End;
        public float? Width;
        public float? Height;
        public Rect? CropRect;
        public float? Volume;
        public bool? Mute;
        public PlaybackModes? PlaybackMode;
        public bool? Spatial;
        public float? MinRange;
        public float? MaxRange;
        public SoundRolloffMode? RolloffMode;

        /// <summary>
        /// Id and MediaSettingsId are always copied, even when other's MediaSettingsId is null,
        /// while each nullable field is replaced only when other has a value. For example, with
        /// this.Volume = 0.5, an other.Volume of null leaves 0.5, and an other.Volume of 0.8 gives
        /// 0.8. A null other changes nothing.
        /// </summary>
        public void Apply(MediaSettings other)
        {
            if (other == null) return;

            Id = other.Id;
            MediaSettingsId = other.MediaSettingsId;
            FileId = other.FileId ?? FileId;
            Start = other.Start ?? Start;
            End = other.End ?? End;
            CropRect = other.CropRect ?? CropRect;
            Width = other.Width ?? Width;
            Height = other.Height ?? Height;
            Volume = other.Volume ?? Volume;
            Mute = other.Mute ?? Mute;
            PlaybackMode = other.PlaybackMode ?? PlaybackMode;
            Spatial = other.Spatial ?? Spatial;
            MinRange = other.MinRange ?? MinRange;
            MaxRange = other.MaxRange ?? MaxRange;
            RolloffMode = other.RolloffMode ?? RolloffMode;
        }

        /// <summary>
        /// A fresh instance starts with every nullable field null, so Apply copies every value from
        /// this and the result equals this field by field.
        /// </summary>
        public MediaSettings DuplicateData()
        {
            var newData = new MediaSettings();
            newData.Apply(this);
            return newData;
        }

        public enum PlaybackModes
        {
            PlayOnce,
            Loop,
            PingPong,
            /// <summary>
            /// Alias with the same underlying value as PlayOnce, so the two compare equal and a
            /// stored value cannot tell them apart.
            /// </summary>
            PlayOnceAndStop = PlayOnce,
        }

        public enum SoundRolloffMode
        {
            Logarithmic,
            Linear
        }

        public static class Defaults
        {
            public static readonly string MediaSettingsId = string.Empty;
            public static readonly Guid FileId = Guid.Empty;
            public static readonly double Start = 0.0;
            public static readonly double End = 0.0;
            public static readonly float Width = 0f;
            public static readonly float Height = 0f;
            public static readonly Rect CropRect = Rect.zero;
            public static readonly float Volume = 1f;
            public static readonly bool Mute = false;

            /// <summary>
            /// Evaluated on every read: while DefaultsVersion.GetCurrentValue() returns 209 or more
            /// the default is PlayOnce, otherwise Loop.
            /// </summary>
            public static PlaybackModes PlaybackMode
            {
                get
                {
                    return DefaultsVersion.GetCurrentValue() >= 209 ?
                           PlaybackModes.PlayOnce : PlaybackModes.Loop;
                }
            }

            public const bool Spatial = false;
            public const float MinRange = 3f;
            public const float MaxRange = 30f;
            public const SoundRolloffMode RolloffMode = SoundRolloffMode.Linear;
        }

        public static class Limits
        {
            public const float MinRange = 0f;

            public const float MaxRange = 50f;

            public const float RangeOffset = 0.01f;
        }

        /// <summary>
        /// Gives every field of data except Id a concrete value, taken from sourceData where it has
        /// one and from Defaults otherwise. data must not be null; a null sourceData yields all
        /// defaults. For example, a source with Volume = null and Mute = true gives Volume 1 and
        /// Mute true.
        /// </summary>
        public static void PopulateFromMediaSettings(MediaSettings data, MediaSettings sourceData)
        {
            data.MediaSettingsId = (sourceData?.MediaSettingsId) ?? Defaults.MediaSettingsId;
            data.FileId = sourceData != null && sourceData.FileId.HasValue ? sourceData.FileId.Value : Defaults.FileId;
            data.Start = sourceData != null && sourceData.Start.HasValue ? sourceData.Start.Value : Defaults.Start;
            data.End = sourceData != null && sourceData.End.HasValue ? sourceData.End.Value : Defaults.End;
            data.CropRect = sourceData != null && sourceData.CropRect.HasValue ? sourceData.CropRect.Value : Defaults.CropRect;
            data.Width = sourceData != null && sourceData.Width.HasValue ? sourceData.Width.Value : Defaults.Width;
            data.Height = sourceData != null && sourceData.Height.HasValue ? sourceData.Height.Value : Defaults.Height;
            data.Volume = sourceData != null && sourceData.Volume.HasValue ? sourceData.Volume.Value : Defaults.Volume;
            data.Mute = sourceData != null && sourceData.Mute.HasValue ? sourceData.Mute.Value : Defaults.Mute;
            data.PlaybackMode = sourceData != null && sourceData.PlaybackMode.HasValue ? sourceData.PlaybackMode.Value : Defaults.PlaybackMode;
            // Falls back to a literal false, equal to Defaults.Spatial.
            data.Spatial = sourceData != null && sourceData.Spatial.HasValue ? sourceData.Spatial.Value : false;
            data.MinRange = sourceData != null && sourceData.MinRange.HasValue ? sourceData.MinRange.Value : MediaSettings.Defaults.MinRange;
            data.MaxRange = sourceData != null && sourceData.MaxRange.HasValue ? sourceData.MaxRange.Value : MediaSettings.Defaults.MaxRange;
            data.RolloffMode = sourceData != null && sourceData.RolloffMode.HasValue ? sourceData.RolloffMode.Value : Defaults.RolloffMode;
        }

        /// <summary>
        /// Resets every field of data except Id to its Defaults value, so no nullable field is left
        /// null.
        /// </summary>
        public static void PopulateDefaultValues(MediaSettings data)
        {
            data.MediaSettingsId = Defaults.MediaSettingsId;
            data.FileId = Defaults.FileId;
            data.Start = Defaults.Start;
            data.End = Defaults.End;
            data.CropRect = Defaults.CropRect;
            data.Width = Defaults.Width;
            data.Height = Defaults.Height;
            data.Volume = Defaults.Volume;
            data.Mute = Defaults.Mute;
            data.PlaybackMode = Defaults.PlaybackMode;
            data.Spatial = Defaults.Spatial;
            data.MinRange = Defaults.MinRange;
            data.MaxRange = Defaults.MaxRange;
            data.RolloffMode = Defaults.RolloffMode;
        }

        /// <summary>
        /// Any value other than the two named members, such as one cast from an integer, falls
        /// through to the exception below.
        /// </summary>
        public static AudioRolloffMode ConvertRolloffMode(SoundRolloffMode rolloffMode)
        {
            switch (rolloffMode)
            {
                case SoundRolloffMode.Logarithmic:
                    return AudioRolloffMode.Logarithmic;
                case SoundRolloffMode.Linear:
                    return AudioRolloffMode.Linear;
            }

            throw Assert.CreateException(string.Format("Unable to convert SoundRolloffMode '{0}' to AudioRolloffMode, not supported type.", rolloffMode));
        }

        /// <summary>
        /// Requires the exact same runtime type, so a derived-class instance never equals a
        /// MediaSettings. MediaSettingsId is not compared. Nullable fields use lifted equality: two
        /// nulls are equal, null against a value is not, and floating-point values must match
        /// exactly.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !this.GetType().Equals(obj.GetType())) return false;

            MediaSettings localData = obj as MediaSettings;

            return Id == localData.Id
                && FileId == localData.FileId
                && Start == localData.Start
                && End == localData.End
                && CropRect == localData.CropRect
                && Width == localData.Width
                && Height == localData.Height
                && Volume == localData.Volume
                && Mute == localData.Mute
                && PlaybackMode == localData.PlaybackMode
                && Spatial == localData.Spatial
                && MinRange == localData.MinRange
                && MaxRange == localData.MaxRange
                && RolloffMode == localData.RolloffMode;
        }

        public override int GetHashCode()
        {
            // Starts from 17 and, for each field in the order Equals compares them, multiplies by
            // 29 and adds that field's hash; a null field hashes to 0. It skips MediaSettingsId
            // like Equals, so equal instances hash alike, and the arithmetic wraps on overflow in
            // the default unchecked context.
            return ((((((((((((((17 * 29) + Id.GetHashCode()) * 29 + FileId.GetHashCode())
                    * 29 + Start.GetHashCode()) * 29 + End.GetHashCode())
                    * 29 + CropRect.GetHashCode()) * 29 + Width.GetHashCode()) * 29
                    + Height.GetHashCode()) * 29 + Volume.GetHashCode()) * 29
                    + Mute.GetHashCode()) * 29 + PlaybackMode.GetHashCode()) * 29
                    + Spatial.GetHashCode()) * 29 + MinRange.GetHashCode()) * 29
                    + MaxRange.GetHashCode()) * 29 + RolloffMode.GetHashCode();
        }

        public class Serializer : Serializer<MediaSettings>
        {
            /// <summary>
            /// Null fields are written too, under the names DeserializeConstructor reads, so a key
            /// renamed here must be renamed there.
            /// </summary>
            public override void SerializeConstructor(MediaSettings value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("MediaSettingsId", value.MediaSettingsId);
                writer.Write("FileId", value.FileId);
                writer.Write("Start", value.Start);
                writer.Write("End", value.End);
                writer.Write("CropRect", value.CropRect);
                writer.Write("Width", value.Width);
                writer.Write("Height", value.Height);
                writer.Write("Volume", value.Volume);
                writer.Write("Mute", value.Mute);
                writer.Write("PlaybackMode", value.PlaybackMode);
                writer.Write("Spatial", value.Spatial);
                writer.Write("MinRange", value.MinRange);
                writer.Write("MaxRange", value.MaxRange);
                writer.Write("RolloffMode", value.RolloffMode);
            }

            /// <summary>
            /// Fields missing from the stored version are not read and stay null. For example,
            /// version 200 reads everything except the Spatial, MinRange, MaxRange and RolloffMode
            /// group.
            /// </summary>
            public override MediaSettings DeserializeConstructor(int version, ISerializationReader reader)
            {
                var value = new MediaSettings();

                value.Id = reader.Read<Guid>("Id");

                // Strictly greater, so version 196 itself has no MediaSettingsId.
                if (version > 196)
                {
                    value.MediaSettingsId = reader.Read<string>("MediaSettingsId");
                }

                if (version >= 159)
                {
                    value.FileId = reader.Read<Guid?>("FileId");
                }

                if (version >= 168)
                {
                    value.Start = reader.Read<double?>("Start");
                    value.End = reader.Read<double?>("End");
                    value.CropRect = reader.Read<Rect?>("CropRect");
                    value.Width = reader.Read<float?>("Width");
                    value.Height = reader.Read<float?>("Height");
                    value.Volume = reader.Read<float?>("Volume");
                }
                else
                {
                    // Explicitly null, which matches what the new instance already holds.
                    value.CropRect = default(Rect?);
                    value.Start = default(double?);
                    value.End = default(double?);
                    value.Width = default(float?);
                    value.Height = default(float?);
                    value.Volume = default(float?);
                }

                // Mute and PlaybackMode are read for every version.
                value.Mute = reader.Read<bool?>("Mute");
                value.PlaybackMode = reader.Read<MediaSettings.PlaybackModes?>("PlaybackMode");

                if (version >= 247)
                {
                    value.Spatial = reader.Read<bool?>("Spatial");
                    value.MinRange = reader.Read<float?>("MinRange");
                    value.MaxRange = reader.Read<float?>("MaxRange");
                    value.RolloffMode = reader.Read<MediaSettings.SoundRolloffMode?>("RolloffMode");
                }

                return value;
            }
        }
    }
}
