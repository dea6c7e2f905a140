using System;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Names another project, and the commit of it, whose files a shared directory takes in as its
    /// own. An empty key links nothing.
    /// </summary>
    public class SharedProjectReference
    {
        public Guid ProjectKey;
        public string CommitHash;

        public class Serializer : SerializerSimple<SharedProjectReference>
        {
            public override void SerializeContents(SharedProjectReference value, ISerializationWriter writer)
            {
                writer.Write("ProjectKey", value.ProjectKey);
                writer.Write("CommitHash", value.CommitHash);
            }

            public override void DeserializeContents(SharedProjectReference value, int version, ISerializationReader reader)
            {
                value.ProjectKey = reader.Read<Guid>("ProjectKey");
                value.CommitHash = reader.Read<string>("CommitHash");
            }
        }
    }
}
