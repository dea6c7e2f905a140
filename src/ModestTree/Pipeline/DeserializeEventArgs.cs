using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The meta files of a scan that could not be read, by path. The versions are those of the
    /// first failure: the one found in the file and the one the serializers expect.
    /// </summary>
    public class DeserializeEventArgs
    {
        public DeserializeEventArgs(Dictionary<string, DeserializationException> failures)
        {
            Failures = failures;
        }

        public Dictionary<string, DeserializationException> Failures { get; }

        public bool IsFailure
        {
            get { return Failures.Count > 0; }
        }

        public int MetaFileVersion
        {
            get { return IsFailure ? Failures.Values.First().FileVersion : 0; }
        }

        public int SerializerVersion
        {
            get { return IsFailure ? Failures.Values.First().SerializerVersion : 0; }
        }
    }
}
