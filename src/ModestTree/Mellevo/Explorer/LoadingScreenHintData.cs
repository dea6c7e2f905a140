using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// One hint of a lesson's loading screen: a title and its text, either of which may be null.
    /// </summary>
    public class LoadingScreenHintData
    {
        public string Title;
        public string Text;

        public class Serializer : Serializer<LoadingScreenHintData>
        {
            public override void SerializeConstructor(LoadingScreenHintData value, ISerializationWriter writer)
            {
                writer.Write("Title", value.Title);
                writer.Write("Text", value.Text);
            }

            public override LoadingScreenHintData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new LoadingScreenHintData
                {
                    Title = reader.Read<string>("Title"),
                    Text = reader.Read<string>("Text"),
                };
            }
        }
    }
}
