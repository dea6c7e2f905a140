/*
 * Groups optional asset ids, one for a model and one for each avatar target, each a nullable Guid
 * where null means nothing is assigned for that target. The nested Serializer stores all six under
 * keys spelled like the field names and rebuilds a new instance from them. PublishData holds the
 * same five avatar fields under the same key names.
 */
using ModestTree.Util;
using System;

namespace ModestTree.Mellevo.Explorer
{
    public class PlatformSpecificData
    {
        public Guid? ModelAsset;
        public Guid? AvatarIos;
        public Guid? AvatarAndroid;
        public Guid? AvatarPc;
        public Guid? AvatarFemaleVr;
        public Guid? AvatarMaleVr;

        public class Serializer : Serializer<PlatformSpecificData>
        {
            public override void SerializeConstructor(PlatformSpecificData value, ISerializationWriter writer)
            {
                writer.Write("ModelAsset", value.ModelAsset);
                writer.Write("AvatarIos", value.AvatarIos);
                writer.Write("AvatarAndroid", value.AvatarAndroid);
                writer.Write("AvatarPc", value.AvatarPc);
                writer.Write("AvatarFemaleVr", value.AvatarFemaleVr);
                writer.Write("AvatarMaleVr", value.AvatarMaleVr);
            }

            /// <summary>
            /// Each id is read as Guid?, matching the nullable type it was written with.
            /// </summary>
            public override PlatformSpecificData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new PlatformSpecificData
                {
                    ModelAsset = reader.Read<Guid?>("ModelAsset"),
                    AvatarIos = reader.Read<Guid?>("AvatarIos"),
                    AvatarAndroid = reader.Read<Guid?>("AvatarAndroid"),
                    AvatarPc = reader.Read<Guid?>("AvatarPc"),
                    AvatarFemaleVr = reader.Read<Guid?>("AvatarFemaleVr"),
                    AvatarMaleVr = reader.Read<Guid?>("AvatarMaleVr")
                };
            }
        }
    }
}
