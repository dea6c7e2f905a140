/*
 * Base type for the info records, with no fields of its own; its serializer writes and reads
 * nothing. MtAnimationInfo and MtCameraInfo hide it with serializers for their own fields.
 */
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class MtInfo
    {
        public class Serializer : SerializerSimple<MtInfo>
        {
            public override void SerializeContents(MtInfo value, ISerializationWriter writer)
            {
            }

            public override void DeserializeContents(MtInfo value, int version, ISerializationReader reader)
            {
            }
        }
    }
}
