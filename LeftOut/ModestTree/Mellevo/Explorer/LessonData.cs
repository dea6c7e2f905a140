/*
 * Holds the whole description of a lesson: its states plus a master state, optional model asset
 * and initial state ids, its name, camera and AR data, and one block of platform data for each of
 * five platforms. The nested Serializer writes each field under a string key and reads it back by
 * the same key. Field names and keys differ in places, with MasterStateData stored as
 * "MasterState" and CameraSettingsData as "CameraData".
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class LessonData
    {
        /// <summary>
        /// Starts as an empty list, but DeserializeConstructor replaces it with whatever the reader
        /// returns for "States".
        /// </summary>
        public List<StateData> States = new List<StateData>();

        public StateData MasterStateData;

        /// <summary>
        /// Both ids are nullable, so a lesson can be saved without a model asset or a chosen
        /// initial state.
        /// </summary>
        public Guid? ModelAssetKey;

        public Guid? InitialStateId;

        public string LessonName;

        public CameraSettingsData CameraSettingsData;

        public ArData ArData;

        /// <summary>
        /// There is one block per target platform, each under its own key; adding a platform needs
        /// a field plus matching Write and Read calls.
        /// </summary>
        public PlatformSpecificData PcPlatformData;
        public PlatformSpecificData AndroidPlatformData;
        public PlatformSpecificData IosPlatformData;
        public PlatformSpecificData WebglPlatformData;
        public PlatformSpecificData WsaPlatformData;

        public class Serializer : Serializer<LessonData>
        {
            /// <summary>
            /// These key strings are what the stored data holds, so each one must be read back with
            /// the identical string in DeserializeConstructor, including the two that differ from
            /// their field names.
            /// </summary>
            public override void SerializeConstructor(LessonData lessonData, ISerializationWriter writer)
            {
                writer.Write("MasterState", lessonData.MasterStateData);
                writer.Write("States", lessonData.States);
                writer.Write("ModelAssetKey", lessonData.ModelAssetKey);
                writer.Write("InitialStateId", lessonData.InitialStateId);
                writer.Write("LessonName", lessonData.LessonName);
                writer.Write("CameraData", lessonData.CameraSettingsData);
                writer.Write("ArData", lessonData.ArData);

                writer.Write("PcPlatformData", lessonData.PcPlatformData);
                writer.Write("AndroidPlatformData", lessonData.AndroidPlatformData);
                writer.Write("IosPlatformData", lessonData.IosPlatformData);
                writer.Write("WebglPlatformData", lessonData.WebglPlatformData);
                writer.Write("WsaPlatformData", lessonData.WsaPlatformData);
            }

            /// <summary>
            /// Builds the lesson in one object initializer, so every value read here overwrites the
            /// field's initial value, including the empty States list.
            /// </summary>
            public override LessonData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new LessonData
                {
                    MasterStateData = reader.Read<StateData>("MasterState"),
                    States = reader.Read<List<StateData>>("States"),
                    ModelAssetKey = reader.Read<Guid?>("ModelAssetKey"),
                    InitialStateId = reader.Read<Guid?>("InitialStateId"),
                    LessonName = reader.Read<string>("LessonName"),
                    CameraSettingsData = reader.Read<CameraSettingsData>("CameraData"),
                    ArData = reader.Read<ArData>("ArData"),

                    PcPlatformData = reader.Read<PlatformSpecificData>("PcPlatformData"),
                    AndroidPlatformData = reader.Read<PlatformSpecificData>("AndroidPlatformData"),
                    IosPlatformData = reader.Read<PlatformSpecificData>("IosPlatformData"),
                    WebglPlatformData = reader.Read<PlatformSpecificData>("WebglPlatformData"),
                    WsaPlatformData = reader.Read<PlatformSpecificData>("WsaPlatformData"),
                };
            }
        }
    }
}
