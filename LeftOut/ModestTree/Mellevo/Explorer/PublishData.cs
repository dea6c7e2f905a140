/*
 * Describes a published lesson: a table of actions keyed by Guid, a master state, a list of
 * further states and the id of the initial one, the model asset key, the lesson name, a flag named
 * Liscensed, camera and AR data, and optional per-platform avatar ids. The nested Serializer
 * writes these fourteen values under string keys and reads them back into a new object.
 */
using ModestTree.Util;
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo.Explorer
{
    public class PublishData
    {
        /// <summary>
        /// ActionTable and States start as empty collections, so a directly constructed instance
        /// can be filled without null checks. Deserialization replaces both with whatever the
        /// reader returns.
        /// </summary>
        public Dictionary<Guid, ActionData> ActionTable = new Dictionary<Guid, ActionData>();
        public StateData MasterStateData;
        public List<StateData> States = new List<StateData>();
        public Guid InitialStateId;
        public Guid ModelAssetKey;
        public string LessonName;
        public bool Liscensed;
        public CameraSettingsData CameraData;
        public ArData ArData;
        public Guid? AvatarIos;
        public Guid? AvatarAndroid;
        public Guid? AvatarPc;
        public Guid? AvatarFemaleVr;
        public Guid? AvatarMaleVr;

        public class Serializer : Serializer<PublishData>
        {
            public override void SerializeConstructor(PublishData publishData, ISerializationWriter writer)
            {
                writer.Write("ActionTable", publishData.ActionTable);
                // The key for MasterStateData is "MasterState", not the field name, and the read
                // side uses the same string, so the two must change together.
                writer.Write("MasterState", publishData.MasterStateData);
                writer.Write("States", publishData.States);
                writer.Write("ModelAssetKey", publishData.ModelAssetKey);
                writer.Write("InitialStateId", publishData.InitialStateId);
                // The key is spelled exactly like the field, Liscensed, on both the write and the
                // read side.
                writer.Write("Liscensed", publishData.Liscensed);
                writer.Write("LessonName", publishData.LessonName);
                writer.Write("CameraData", publishData.CameraData);
                writer.Write("ArData", publishData.ArData);
                writer.Write("AvatarIos", publishData.AvatarIos);
                writer.Write("AvatarAndroid", publishData.AvatarAndroid);
                writer.Write("AvatarPc", publishData.AvatarPc);
                writer.Write("AvatarFemaleVr", publishData.AvatarFemaleVr);
                writer.Write("AvatarMaleVr", publishData.AvatarMaleVr);
            }

            /// <summary>
            /// Values are read in the same order they are written above, including ModelAssetKey
            /// before InitialStateId.
            /// </summary>
            public override PublishData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new PublishData
                {
                    ActionTable = reader.Read<Dictionary<Guid, ActionData>>("ActionTable"),
                    MasterStateData = reader.Read<StateData>("MasterState"),
                    States = reader.Read<List<StateData>>("States"),
                    ModelAssetKey = reader.Read<Guid>("ModelAssetKey"),
                    InitialStateId = reader.Read<Guid>("InitialStateId"),
                    Liscensed = reader.Read<bool>("Liscensed"),
                    LessonName = reader.Read<string>("LessonName"),
                    CameraData = reader.Read<CameraSettingsData>("CameraData"),
                    ArData = reader.Read<ArData>("ArData"),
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
