/*
 * Holds what a published lesson stores: the master state and per-state data, model asset mappings,
 * the render pipeline choice, the initial state, and lesson-level settings such as camera,
 * white-labeling, AR, player UI visibility and xAPI statements. GetStateData finds states by id
 * and can create them on demand. The nested Serializer writes every field by name. On reading, it
 * rebuilds a PublishData from older format versions: it fills defaults for fields that did not
 * exist yet, reads and drops retired fields, and converts old shapes into current ones. While
 * reading, it makes the file's DefaultsVersion the current one and restores the earlier value
 * afterwards.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class PublishData
    {
        /// <summary>
        /// Version of the default values this data was authored against. The deserializer makes it
        /// the current DefaultsVersion while the rest of this object is read.
        /// </summary>
        public int DefaultsVersion;
        public List<StateData> States = new List<StateData>();
        /// <summary>
        /// State returned for StateId.Empty; it is kept apart from the States list.
        /// </summary>
        public StateData MasterStateData;
        /// <summary>
        /// Maps an integer index to a model asset Guid. Files older than version 169 held one model
        /// key, which is stored under index 0.
        /// </summary>
        public Dictionary<int, Guid> ModelAssetDictionary = new Dictionary<int, Guid>();
        public HashSet<Guid> ModelDependencies = new HashSet<Guid>();
        public string RenderPipelineAssetType;
        public Guid RenderPipelineAssetModel;
        public StateId InitialStateId;
        public List<string> TeakAssemblies;
        public string LessonName;
        public bool Liscensed;
        public CameraSettingsData CameraData;
        public WhiteLabelingData WhiteLabelingData;
        public ArData ArData;
        public HidePlayerUiData HidePlayerUiData;
        public List<XapiCustomStatementSettings> XapiCustomStatementSettings;
        public List<XapiAutomaticStatementSettings> XapiAutomaticStatementSettings;
        public XapiLessonSettingsData XapiLessonSettingsData;

        /// <summary>
        /// For StateId.Empty, returns the master state; otherwise returns the first entry in States
        /// whose Id equals id, found by a linear scan. With createMissing false, a missing state or
        /// a null States list gives null and nothing changes. With it true, the master state, the
        /// list and the state are created as needed; a new state gets the requested Id and is
        /// appended, so a later call with the same id returns that same instance.
        /// </summary>
        public StateData GetStateData(StateId id, bool createMissing = false)
        {
            if (id == StateId.Empty)
            {
                if (this.MasterStateData == null && createMissing)
                {
                    this.MasterStateData = new StateData();
                }

                return this.MasterStateData;
            }

            StateData result = null;

            if (this.States == null)
            {
                if (createMissing)
                {
                    this.States = new List<StateData>();
                }
                else
                {
                    return result;
                }
            }

            for (var i = 0; i < this.States.Count; i++)
            {
                if (this.States[i].Id == id)
                {
                    result = this.States[i];
                    break;
                }
            }

            if ((result == null) && createMissing)
            {
                result = new StateData();
                result.Id = id;
                this.States.Add(result);
            }

            return result;
        }

        public class Serializer : Serializer<PublishData>
        {
            public override void SerializeConstructor(
                PublishData publishData, ISerializationWriter writer)
            {
                // DeserializeInternal asks for these same names in this same sequence for current
                // versions. A field added here needs a matching read there, or it comes back with
                // its default.
                writer.Write("DefaultsVersion", publishData.DefaultsVersion);
                writer.Write("MasterState", publishData.MasterStateData);
                writer.Write("States", publishData.States);
                writer.Write("ModelAssetDictionary", publishData.ModelAssetDictionary);
                writer.Write("ModelDependencies", publishData.ModelDependencies);
                writer.Write("RenderPipelineAssetType", publishData.RenderPipelineAssetType);
                writer.Write("RenderPipelineAssetModel", publishData.RenderPipelineAssetModel);
                writer.Write("InitialStateId", publishData.InitialStateId);
                writer.Write("TeakAssemblies", publishData.TeakAssemblies);
                writer.Write("Liscensed", publishData.Liscensed);
                writer.Write("LessonName", publishData.LessonName);
                writer.Write("CameraData", publishData.CameraData);
                writer.Write("WhiteLabelingData", publishData.WhiteLabelingData);
                writer.Write("ArData", publishData.ArData);
                writer.Write("HidePlayerUiData", publishData.HidePlayerUiData);
                // The stored key is XapiStatementSettings, not the field name, and
                // DeserializeInternal reads the same key, so both must change together.
                writer.Write("XapiStatementSettings", publishData.XapiCustomStatementSettings);
                writer.Write("XapiAutomaticStatementSettings", publishData.XapiAutomaticStatementSettings);
                writer.Write("XapiLessonSettingsData", publishData.XapiLessonSettingsData);
            }

            public override PublishData DeserializeConstructor(
                int version, ISerializationReader reader)
            {
                var publishData = new PublishData();

                // Before version 238 the defaults version was not stored, so the format version
                // itself is used as the defaults version.
                if (version < 238)
                {
                    publishData.DefaultsVersion = version;
                }
                else
                {
                    publishData.DefaultsVersion = reader.Read<int>("DefaultsVersion");
                }

                // GetCurrentValue throws InvalidOperationException when no value is set. That case
                // is recorded as null so the finally block can put the unset state back.
                int? previousDefaultsVersion;
                
                try
                {
                    previousDefaultsVersion = ModestTree.Util.DefaultsVersion.GetCurrentValue();
                }
                catch (InvalidOperationException)
                {
                    previousDefaultsVersion = null;
                }

                // The file's defaults version is current only while DeserializeInternal reads the
                // nested data. The finally block restores the previous value even when reading
                // throws, so neither a nested nor a failed deserialization leaves this file's
                // version in place for later code.
                try
                {
                    ModestTree.Util.DefaultsVersion.SetCurrentValue(publishData.DefaultsVersion);
			
                    DeserializeInternal(version, reader, publishData);

                    return publishData;
                }
                finally
                {
                    ModestTree.Util.DefaultsVersion.SetCurrentValue(previousDefaultsVersion);
                }
            }

            /// <summary>
            /// Reads the remaining fields, branching on version wherever a field was added, removed
            /// or reshaped, then applies two in-place migrations to the states of old files.
            /// </summary>
            void DeserializeInternal(int version, ISerializationReader reader, PublishData publishData)
            {
                // Before version 159 an action table was stored here; it is read and its value
                // dropped.
                if (version < 159)
                {
                    reader.Read<Dictionary<Guid, ActionData>>("ActionTable");
                }

                publishData.MasterStateData = reader.Read<StateData>("MasterState");
                publishData.States = reader.Read<List<StateData>>("States");

                // AnimationGuids exist only in versions 170 through 243 and are read and dropped.
                if ((version >= 170)
                    && (version < 244))
                {
                    reader.Read<List<Guid>>("AnimationGuids");
                }

                if (version < 169)
                {
                    publishData.ModelAssetDictionary = new Dictionary<int, Guid>();
                    publishData.ModelAssetDictionary.Add(0, reader.Read<Guid>("ModelAssetKey"));
                }
                else
                {
                    publishData.ModelAssetDictionary = reader.Read<Dictionary<int, Guid>>("ModelAssetDictionary");
                }

                // Files before version 249 store no dependencies, so they get an empty set rather
                // than null.
                if (version >= 249)
                {
                    publishData.ModelDependencies = reader.Read<HashSet<Guid>>("ModelDependencies");
                }
                else
                {
                    publishData.ModelDependencies = new HashSet<Guid>();
                }
                
                // Only versions 218 and later carry render pipeline fields. Older files leave the
                // type null and the model Guid empty.
                if(version > 217)
                {
                    publishData.RenderPipelineAssetType = reader.Read<string>("RenderPipelineAssetType");
                    publishData.RenderPipelineAssetModel = reader.Read<Guid>("RenderPipelineAssetModel");
                }

                // Before version 245 the initial state was a bare Guid, so it is wrapped into a
                // StateId here.
                if (version < 245)
                {
                    publishData.InitialStateId = new StateId(reader.Read<Guid>("InitialStateId"));
                }
                else
                {
                    publishData.InitialStateId = reader.Read<StateId>("InitialStateId");
                }

                if (version < 171)
                {
                    publishData.TeakAssemblies = new List<string>();
                }
                else
                {
                    publishData.TeakAssemblies = reader.Read<List<string>>("TeakAssemblies");
                }

                publishData.Liscensed = reader.Read<bool>("Liscensed");
                publishData.LessonName = reader.Read<string>("LessonName");
                publishData.CameraData = reader.Read<CameraSettingsData>("CameraData");

                if (version < 192)
                {
                    publishData.WhiteLabelingData = new WhiteLabelingData();
                }
                else
                {
                    publishData.WhiteLabelingData = reader.Read<WhiteLabelingData>("WhiteLabelingData");
                }

                publishData.ArData = reader.Read<ArData>("ArData");

                // Versions 173 through 205 stored a UsePhysics flag, which is read and dropped.
                if (version >= 173
                    && version <= 205)
                {
                    reader.Read<bool>("UsePhysics");
                }

                // There are three stored shapes. Before 180 nothing is stored and a new
                // HidePlayerUiData is used. From 180 to 213 a single HidePlayerUi flag is stored
                // and inverted into AllUiVisibility, so a stored true gives false. From 214 on,
                // the whole object is read.
                if (version < 180)
                {
                    publishData.HidePlayerUiData = new HidePlayerUiData();
                }
                else if (version < 214)
                {
                    var hidePlayerUi = reader.Read<bool>("HidePlayerUi");

		            publishData.HidePlayerUiData = new HidePlayerUiData();
		            publishData.HidePlayerUiData.AllUiVisibility = !hidePlayerUi;
                }
                else
                {
                    publishData.HidePlayerUiData = reader.Read<HidePlayerUiData>("HidePlayerUiData");
                }

                // Per-platform avatar ids existed before version 221; they are read and dropped.
                if (version < 221)
                {
                    reader.Read<Guid?>("AvatarIos");
                    reader.Read<Guid?>("AvatarAndroid");
                    reader.Read<Guid?>("AvatarPc");
                    reader.Read<Guid?>("AvatarFemaleVr");
                    reader.Read<Guid?>("AvatarMaleVr");
                }

                // Before version 159 states had no parent link, so each state is attached to the
                // master state once both have been read.
                if (version < 159)
                {
                    foreach (var state in publishData.States)
                    {
                        state.Parent = publishData.MasterStateData;
                    }
                }

                // For files up to version 192, in each state whose model state resolves to
                // Animation, at most one non-default animation stays enabled, and a default
                // animation is used only as a fallback. For example, with entries A (default,
                // enabled), B ("Walk", enabled) and C ("Run", enabled) in enumeration order, B
                // stays on and A and C are turned off. With only A and D, both default and
                // enabled, A ends up on and D off.
                if (version <= 192)
                {
                    foreach (var stateData in publishData.States)
                    {
                        if (stateData.SceneObjectChanges == null
                            || stateData.SceneObjectChanges.Count == 0)
                        {
                            continue;
                        }

                        StateData.ModelStates modelState;
                        
                        StateData.Resolvers.ModelState.GetStateValue(
                            stateData, out modelState);
                        
                        if (modelState != StateData.ModelStates.Animation)
                        {
                            continue;
                        }

                        // Pooled list of entries whose default animation was switched off. It goes
                        // back to the pool at the end of each state's pass.
                        var defaultOffStates = ListPool<SceneObjectChangeData>.Instance.Spawn();

                        var isAnyAnimationEnabled = false;

                        foreach(var sceneObjectChangeData in stateData.SceneObjectChanges.Values)
                        {
                            bool animationEnabled;
                        
                            // Only entries whose AnimationEnabled resolves to a value that is true
                            // are changed; all others are left as they are.
                            var hasAnimationEnabledValue = AnimationData.Resolvers.AnimationEnabled.GetSceneObjectValue(
                                sceneObjectChangeData.AnimationData,
                                sceneObjectChangeData.Id,
                                stateData,
                                out animationEnabled);

                            string animationName;
                        
                            AnimationData.Resolvers.AnimationName.GetSceneObjectValue(
                                sceneObjectChangeData.AnimationData,
                                sceneObjectChangeData.Id,
                                stateData,
                                out animationName);

                            if(hasAnimationEnabledValue && animationEnabled)
                            {
                                if(animationName == AnimationData.Defaults.AnimationName)
                                {
                                    defaultOffStates.Add(sceneObjectChangeData);
                                    sceneObjectChangeData.AnimationData.AnimationEnabled = false;
                                }
                                else
                                {
                                    // If we find multiple animations playing at once, we will just end up turning all but one of them off
                                    // but go in order since we don't know for sure which one the user would want playing.
                                    if(isAnyAnimationEnabled)
                                    {
                                        sceneObjectChangeData.AnimationData.AnimationEnabled = false;
                                    }
                                    else
                                    {
                                        isAnyAnimationEnabled = true;
                                        sceneObjectChangeData.AnimationData.AnimationEnabled = true;
                                    }
                                }
                            }
                        }

                        // We previously automatically looped the default animations, which is no longer how things are set up.
                        // If there isn't any non-default animation selected to play for the model, let's select one of the default
                        // animations for the model since that's the most likely intention (since that is the current behavior when
                        // there isn't any animations)
                        if(!isAnyAnimationEnabled && defaultOffStates.Count > 0)
                        {
                            // The first collected default entry, in enumeration order, is the one
                            // turned back on.
                            defaultOffStates[0].AnimationData.AnimationEnabled = true;
                        }

                        ListPool<SceneObjectChangeData>.Instance.Despawn(defaultOffStates);
                    }
                }

                // Each xAPI field below gets an empty list or a new settings object for files
                // older than the version that added it (195, 227 and 196 respectively), rather
                // than null.
                if(version < 195)
                {
                    publishData.XapiCustomStatementSettings = new List<XapiCustomStatementSettings>();
                }
                else
                {
                    publishData.XapiCustomStatementSettings 
                        = reader.Read<List<XapiCustomStatementSettings>>("XapiStatementSettings");
                }

                if (version < 227)
                {
                    publishData.XapiAutomaticStatementSettings = new List<XapiAutomaticStatementSettings>();
                }
                else
                {
                    publishData.XapiAutomaticStatementSettings
                        = reader.Read<List<XapiAutomaticStatementSettings>>("XapiAutomaticStatementSettings");
                }

                if (version < 196)
                {
                    publishData.XapiLessonSettingsData = new XapiLessonSettingsData();
                }
                else
                {
                    publishData.XapiLessonSettingsData 
                        = reader.Read<XapiLessonSettingsData>("XapiLessonSettingsData");
                }
            }
        }
    }
}
