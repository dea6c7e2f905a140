/*
 * Holds optional playback settings for one media item, where a null field means "not set" rather
 * than a value. Apply merges another instance onto this one field by field, and Clear resets every
 * field to unset. The nested Serializer writes and reads each field under a string key spelled
 * like the field, and Defaults keeps fixed fallback values beside the nullable fields.
 */
using ModestTree.Util;
using ModestTree.Util.Debugging;
using System;

namespace ModestTree.Mellevo.Explorer
{
    public class MediaSettings
    {
        public Guid Id;
        public double? Start;
        public double? End;
        public float? Width;
        public float? Height;
        public float? Volume;
        public bool? Mute;
        public PlaybackModes? PlaybackMode;

        public enum PlaybackModes
        {
            PlayOnce,
            Loop,
            PingPong
        }

        /// <summary>
        /// Overlays other onto this object: each nullable field takes other's value when it has one
        /// and keeps its own otherwise. With Volume 0.8 here and null in other the result stays
        /// 0.8, while 0.3 in other gives 0.3. Id is copied unconditionally, even when other.Id is
        /// Guid.Empty. A field that is set can never be turned back to null this way; Clear does
        /// that.
        /// </summary>
        public void Apply(MediaSettings other)
        {
            Id = other.Id;
            Start = other.Start ?? Start;
            End = other.End ?? End;
            Width = other.Width ?? Width;
            Height = other.Height ?? Height;
            Volume = other.Volume ?? Volume;
            Mute = other.Mute ?? Mute;
            PlaybackMode = other.PlaybackMode ?? PlaybackMode;
        }

        /// <summary>
        /// Leaves the object in the same state as a freshly constructed one, with Id back to
        /// Guid.Empty.
        /// </summary>
        public void Clear()
        {
            Id = Guid.Empty;
            Start = null;
            End = null;
            Width = null;
            Height = null;
            Volume = null;
            Mute = null;
            PlaybackMode = null;
        }

        public static class Defaults
        {
            public static readonly float Start = 0.0f;
            public static readonly float Width = 0.0f;
            public static readonly float Height = 0.0f;
            public static readonly float Volume = 1.0f;
            public static readonly bool Mute = false;
            public static readonly PlaybackModes PlaybackType = PlaybackModes.PlayOnce;
        }

        public class Serializer : Serializer<MediaSettings>
        {
            public override void SerializeConstructor(MediaSettings value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("Start", value.Start);
                writer.Write("End", value.End);
                writer.Write("Width", value.Width);
                writer.Write("Height", value.Height);
                writer.Write("Volume", value.Volume);
                writer.Write("Mute", value.Mute);
                writer.Write("PlaybackMode", value.PlaybackMode);
            }

            public override MediaSettings DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new MediaSettings
                {
                    Id = reader.Read<Guid>("Id"),
                    Start = reader.Read<double?>("Start"),
                    End = reader.Read<double?>("End"),
                    Width = reader.Read<float?>("Width"),
                    Height = reader.Read<float?>("Height"),
                    Volume = reader.Read<float?>("Volume"),
                    Mute = reader.Read<bool?>("Mute"),
                    PlaybackMode = reader.Read<PlaybackModes?>("PlaybackMode")
                };
            }
        }
    }
}
