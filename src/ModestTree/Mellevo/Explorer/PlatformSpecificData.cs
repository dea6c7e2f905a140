/*
 * Holds an optional model asset key and serializes only that key; for stored versions below 221
 * the reader also reads five avatar entries and discards their values.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class PlatformSpecificData
    {
        public Guid? ModelAsset;

        public class Serializer : Serializer<PlatformSpecificData>
        {
            public override void SerializeConstructor(PlatformSpecificData value, ISerializationWriter writer)
            {
                writer.Write("ModelAsset", value.ModelAsset);
            }

            public override PlatformSpecificData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var platformSpecific = new PlatformSpecificData();

                platformSpecific.ModelAsset = reader.Read<Guid?>("ModelAsset");

                // Such records contain five avatar keys that this type has no field for; they are
                // read and the results dropped, so only ModelAsset ends up in the instance.
                if (version < 221)
                {
                    reader.Read<Guid?>("AvatarIos");
                    reader.Read<Guid?>("AvatarAndroid");
                    reader.Read<Guid?>("AvatarPc");
                    reader.Read<Guid?>("AvatarFemaleVr");
                    reader.Read<Guid?>("AvatarMaleVr");
                }

                return platformSpecific;
            }
        }
    }
}
