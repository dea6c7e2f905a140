/*
 * Records, for one model, a default asset key and one per target platform, a load index, and
 * per-platform sets of dependency Guids, and serializes them by name. Deserializing upgrades older
 * stored versions: records before 205 get a freshly generated Id, the Quest key is null before
 * 173, the load index is 0 before 169, and the dependency sets are empty before 249.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class PlatformModelAssetData
    {
        public Guid Id;
        /// <summary>
        /// Seven nullable keys, one default and six per platform; null means no asset is set for
        /// that slot.
        /// </summary>
        public Guid? DefaultModelAssetKey;
        public Guid? PcPlatformAssetKey;
        public Guid? AndroidPlatformAssetKey;
        public Guid? IosPlatformAssetKey;
        public Guid? WebglPlatformAssetKey;
        public Guid? WsaPlatformAssetKey;
        public Guid? StandaloneQuestPlatformAssetKey;

        public int ModelLoadIndex;

        /// <summary>
        /// Six dependency sets; Wsa has an asset key but no matching set. Each new instance starts
        /// with empty sets, which the deserializer replaces.
        /// </summary>
        public HashSet<Guid> DefaultModelDependencies = new HashSet<Guid>();
        public HashSet<Guid> PcPlatformDependencies = new HashSet<Guid>();
        public HashSet<Guid> AndroidPlatformDependencies = new HashSet<Guid>();
        public HashSet<Guid> IosPlatformDependencies = new HashSet<Guid>();
        public HashSet<Guid> WebglPlatformDependencies = new HashSet<Guid>();
        public HashSet<Guid> StandaloneQuestPlatformDependencies = new HashSet<Guid>();

        public class Serializer : Serializer<PlatformModelAssetData>
        {
            /// <summary>
            /// Writes every member under the same names DeserializeConstructor reads; null keys are
            /// written as they are.
            /// </summary>
            public override void SerializeConstructor(PlatformModelAssetData data, ISerializationWriter writer)
            {
                writer.Write("Id", data.Id);
                writer.Write("DefaultModelAssetKey", data.DefaultModelAssetKey);
                writer.Write("PcPlatformAssetKey", data.PcPlatformAssetKey);
                writer.Write("AndroidPlatformAssetKey", data.AndroidPlatformAssetKey);
                writer.Write("IosPlatformAssetKey", data.IosPlatformAssetKey);
                writer.Write("WebglPlatformAssetKey", data.WebglPlatformAssetKey);
                writer.Write("WsaPlatformAssetKey", data.WsaPlatformAssetKey);
                writer.Write("StandaloneQuestPlatformAssetKey", data.StandaloneQuestPlatformAssetKey);

                writer.Write("ModelLoadIndex", data.ModelLoadIndex);

                writer.Write("DefaultModelDependencies", data.DefaultModelDependencies);
                writer.Write("PcPlatformDependencies", data.PcPlatformDependencies);
                writer.Write("AndroidPlatformDependencies", data.AndroidPlatformDependencies);
                writer.Write("IosPlatformDependencies", data.IosPlatformDependencies);
                writer.Write("WebglPlatformDependencies", data.WebglPlatformDependencies);
                writer.Write("StandaloneQuestPlatformDependencies", data.StandaloneQuestPlatformDependencies);
            }

            public override PlatformModelAssetData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var t = new PlatformModelAssetData();

                // Records from version 204 or earlier carry no Id, so a new random Guid is made,
                // and each load of such a record yields a different Id.
                if (version > 204)
                {
                    t.Id = reader.Read<Guid>("Id");
                }
                else
                {
                    t.Id = Guid.NewGuid();
                }

                t.DefaultModelAssetKey = reader.Read<Guid?>("DefaultModelAssetKey");
                t.PcPlatformAssetKey = reader.Read<Guid?>("PcPlatformAssetKey");
                t.AndroidPlatformAssetKey = reader.Read<Guid?>("AndroidPlatformAssetKey");
                t.IosPlatformAssetKey = reader.Read<Guid?>("IosPlatformAssetKey");
                t.WebglPlatformAssetKey = reader.Read<Guid?>("WebglPlatformAssetKey");
                t.WsaPlatformAssetKey = reader.Read<Guid?>("WsaPlatformAssetKey");

                // Version 173 and later hold the Quest key; 172 and earlier leave it null.
                if (version > 172)
                {
                    t.StandaloneQuestPlatformAssetKey = reader.Read<Guid?>("StandaloneQuestPlatformAssetKey");
                }
                else
                {
                    t.StandaloneQuestPlatformAssetKey = null;
                }

                if (version >= 169)
                {
                    t.ModelLoadIndex = reader.Read<int>("ModelLoadIndex");
                }
                else
                {
                    t.ModelLoadIndex = 0;
                }

                // Versions before 249 get new empty sets rather than null, so callers can
                // enumerate them without a null check.
                if (version >= 249)
                {
                    t.DefaultModelDependencies = reader.Read<HashSet<Guid>>("DefaultModelDependencies");
                    t.PcPlatformDependencies = reader.Read<HashSet<Guid>>("PcPlatformDependencies");
                    t.AndroidPlatformDependencies = reader.Read<HashSet<Guid>>("AndroidPlatformDependencies");
                    t.IosPlatformDependencies = reader.Read<HashSet<Guid>>("IosPlatformDependencies");
                    t.WebglPlatformDependencies = reader.Read<HashSet<Guid>>("WebglPlatformDependencies");
                    t.StandaloneQuestPlatformDependencies = reader.Read<HashSet<Guid>>("StandaloneQuestPlatformDependencies");
                }
                else
                {
                    t.DefaultModelDependencies = new HashSet<Guid>();
                    t.PcPlatformDependencies = new HashSet<Guid>();
                    t.AndroidPlatformDependencies = new HashSet<Guid>();
                    t.IosPlatformDependencies = new HashSet<Guid>();
                    t.WebglPlatformDependencies = new HashSet<Guid>();
                    t.StandaloneQuestPlatformDependencies = new HashSet<Guid>();
                }

                return t;
            }
        }
    }
}
