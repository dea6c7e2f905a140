#if MODEST_EXPLORER
using ModestTree.Util;
using System;

namespace ModestTree.Mellevo.Explorer
{
    public class VideoActionData : IStateActionData
    {
		// Whenever new member variables are added, make sure to add them to 'Apply' below
		public Guid Id;
		public Guid ActionKey;
		public bool? Enabled;
		public string Label;

		public Guid? FileId;
		public MediaSettings MediaSettings;
		
		// IStateActionData
		public string DisplayText
		{
			get { return Label; }
		}

		Guid IStateActionData.ActionKey
		{
			get { return ActionKey; }
		}
        // IStateActionData

        public void Apply(VideoActionData other)
        {
			ActionKey = other.ActionKey;
			Enabled = other.Enabled ?? Enabled;
			Label = other.Label ?? Label;

			FileId = other.FileId ?? FileId;
			if (other.MediaSettings != null)
			{
				if (MediaSettings == null)
				{
					MediaSettings = new MediaSettings();
				}
				MediaSettings.Apply(other.MediaSettings);
			}
		}
		
		#region Serializer

		public class Serializer : Serializer<VideoActionData>
        {
            public override void SerializeConstructor(VideoActionData value, ModestTree.Util.ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("ActionKey", value.ActionKey);
                writer.Write("Enabled", value.Enabled);
                writer.Write("Label", value.Label);
                writer.Write("FileId", value.FileId);
                writer.Write("MediaSettings", value.MediaSettings);
            }

            public override VideoActionData DeserializeConstructor(int version, ModestTree.Util.ISerializationReader reader)
            {
                return new VideoActionData()
                {
                    Id = reader.Read<Guid>("Id", false),
                    ActionKey = reader.Read<Guid>("ActionKey", false),
                    Enabled = reader.Read<bool?>("Enabled", false),
                    Label = reader.Read<string>("Label", false),
                    FileId = reader.Read<Guid?>("FileId", false),
                    MediaSettings = reader.Read<MediaSettings>("MediaSettings", false),
                };
            }
        }

		#endregion
    }
}
#endif
