using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Overrides for one sound object within a state. A null field means "not set here" and keeps
    /// the inherited value; the player plays an entry with no Enabled or Autoplay at once.
    /// </summary>
    public class SoundObjectData
    {
        public Pid Id;
        public string Name;
        public Pid? ParentId;
        public Vector3? Position;
        public bool? Enabled;
        public bool? Autoplay;
        public bool? Continuous;
        public string MediaSettingsId;
        public MediaSettings MediaSettings;

        public static class Defaults
        {
            public static readonly Vector3 Position = Vector3.zero;
        }

        /// <summary>
        /// Resets every field, Id included, so the object can hold the next batch of changes.
        /// </summary>
        public void Clear()
        {
            Id = default;
            Name = null;
            ParentId = null;
            Position = null;
            Enabled = null;
            Autoplay = null;
            Continuous = null;
            MediaSettingsId = null;
            MediaSettings = null;
        }

        /// <summary>
        /// Layers other over this entry: only non-null values win, and the media settings are
        /// merged in place. Id is kept.
        /// </summary>
        public void Apply(SoundObjectData other)
        {
            if (other == null)
            {
                return;
            }

            Name = other.Name ?? Name;
            ParentId = other.ParentId ?? ParentId;
            Position = other.Position ?? Position;
            Enabled = other.Enabled ?? Enabled;
            Autoplay = other.Autoplay ?? Autoplay;
            Continuous = other.Continuous ?? Continuous;

            if (other.MediaSettingsId != null)
            {
                MediaSettingsId = other.MediaSettingsId;
            }

            if (other.MediaSettings != null)
            {
                if (MediaSettings == null)
                {
                    MediaSettings = new MediaSettings();
                }
                MediaSettings.Apply(other.MediaSettings);
            }
        }

        public class Serializer : Serializer<SoundObjectData>
        {
            public override void SerializeConstructor(SoundObjectData value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("Name", value.Name);
                writer.Write("ParentId", value.ParentId);
                writer.Write("Position", value.Position);
                writer.Write("Enabled", value.Enabled);
                writer.Write("Autoplay", value.Autoplay);
                writer.Write("Continuous", value.Continuous);
                writer.Write("MediaSettingsId", value.MediaSettingsId);
                writer.Write("MediaSettings", value.MediaSettings);
            }

            public override SoundObjectData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new SoundObjectData
                {
                    Id = reader.Read<Pid>("Id"),
                    Name = reader.Read<string>("Name"),
                    ParentId = reader.Read<Pid?>("ParentId"),
                    Position = reader.Read<Vector3?>("Position"),
                    Enabled = reader.Read<bool?>("Enabled"),
                    Autoplay = reader.Read<bool?>("Autoplay"),
                    Continuous = reader.Read<bool?>("Continuous"),
                    MediaSettingsId = reader.Read<string>("MediaSettingsId"),
                    MediaSettings = reader.Read<MediaSettings>("MediaSettings"),
                };
            }
        }
    }
}
