/*
 * Holds one lesson's master state, its other states and its lesson-wide settings, and converts
 * them to and from named serialized fields through the nested Serializer. GetStateData finds a
 * state by id, sends the empty id to the master state, and can create a missing entry. On load,
 * DeserializeConstructor settles the lesson's defaults version and makes it the current
 * DefaultsVersion while DeserializeInternal runs, then puts the earlier value back even if reading
 * throws. DeserializeInternal reads the keys in a fixed order and uses the file's version number
 * to choose for each one whether to read it, build a default, or convert an older layout,
 * including moving plain text and media settings into localization entries.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Plain data holder; all fields are public and are filled directly by the nested Serializer.
    /// </summary>
    public class LessonData
    {
        /// <summary>
        /// Files older than version 238 have no DefaultsVersion key, so on load this takes the
        /// file's own version number instead.
        /// </summary>
        public int DefaultsVersion;
        public StateData MasterStateData;
        /// <summary>
        /// Stays null when the file holds no initial state; for files before 245 that happens when
        /// the stored Guid has no value.
        /// </summary>
        public StateId? InitialStateId;
        public string LessonName;
        public CameraSettingsData CameraSettingsData;
        public WhiteLabelingData WhiteLabelingData;
        public LocalizationData LocalizationData;
        public ArData ArData;
        /// <summary>
        /// Set to 0 when a file older than 169 is converted, because only version 169 and later
        /// store this key.
        /// </summary>
        public int ModelLoadIndex;
        public HidePlayerUiData HidePlayerUiData;
        public RenderPipelineSettingsData RenderPipelineSettingsData;
        public XapiLessonSettingsData XapiLessonSettingsData;
        public string GenerationInfo;

        /// <summary>
        /// Looks up a state by id. StateId.Empty always maps to MasterStateData, which is created
        /// only when it is null and createMissing is true. Any other id is searched in States. If
        /// the id is not found and createMissing is false, the result is null. If createMissing is
        /// true, a new StateData with only Id set is appended and returned.
        /// </summary>
        public StateData GetStateData(StateId id, bool createMissing = false)
        {
            if (id == StateId.Empty)
            {
                if (MasterStateData == null && createMissing)
                {
                    MasterStateData = new StateData();
                }

                return MasterStateData;
            }

            StateData stateData = null;

            // States starts as an empty list, but deserialization replaces it with the value that
            // was read. This check covers a null list: it returns null without creating anything,
            // or creates a fresh list when createMissing is true.
            if (States == null)
            {
                if (createMissing)
                {
                    States = new List<StateData>();
                }
                else
                {
                    return stateData;
                }
            }

            // The search is a linear scan that stops at the first match, so when several states
            // share an id the earliest one is returned.
            for (int i = 0; i < States.Count; i++)
            {
                if (States[i].Id == id)
                {
                    stateData = States[i];
                    break;
                }
            }

            // A created state is appended to the end of States, so indexes of existing states
            // don't move.
            if (stateData == null && createMissing)
            {
                stateData = new StateData();
                stateData.Id = id;
                States.Add(stateData);
            }

            return stateData;
        }

        /// <summary>
        /// New LessonData instances start with empty lists. The deserializer reproduces this for
        /// files older than the versions that added each list.
        /// </summary>
        public List<StateData> States = new List<StateData>();
        public List<PlatformModelAssetData> PlatformModelAssetData = new List<PlatformModelAssetData>();
        public List<XapiCustomStatementSettings> XapiCustomStatementSettings = new List<XapiCustomStatementSettings>();
        public List<XapiAutomaticStatementSettings> XapiAutomaticStatementSettings = new List<XapiAutomaticStatementSettings>();

        /// <summary>
        /// The write keys don't all match the member names: MasterStateData is written as
        /// "MasterState", PlatformModelAssetData as "PlatformModelAssets", CameraSettingsData as
        /// "CameraData", and XapiCustomStatementSettings as "XapiStatementSettings". The reads in
        /// DeserializeInternal must use the same keys.
        /// </summary>
        public class Serializer : Serializer<LessonData>
        {
            public override void SerializeConstructor(LessonData lessonData, ISerializationWriter writer)
            {
                // The writes follow the same order in which DeserializeInternal reads. A new field
                // also needs a read there, guarded by a version check, because older files lack
                // its key.
                writer.Write("DefaultsVersion", lessonData.DefaultsVersion);
                writer.Write("MasterState", lessonData.MasterStateData);
                writer.Write("States", lessonData.States);
                writer.Write("PlatformModelAssets", lessonData.PlatformModelAssetData);
                writer.Write("RenderPipelineSettingsData", lessonData.RenderPipelineSettingsData);
                writer.Write("InitialStateId", lessonData.InitialStateId);
                writer.Write("LessonName", lessonData.LessonName);
                writer.Write("CameraData", lessonData.CameraSettingsData);
                writer.Write("WhiteLabelingData", lessonData.WhiteLabelingData);
                writer.Write("ArData", lessonData.ArData);
                writer.Write("ModelLoadIndex", lessonData.ModelLoadIndex);
                writer.Write("HidePlayerUiData", lessonData.HidePlayerUiData);
                writer.Write("XapiStatementSettings", lessonData.XapiCustomStatementSettings);
                writer.Write("XapiAutomaticStatementSettings", lessonData.XapiAutomaticStatementSettings);
                writer.Write("XapiLessonSettingsData", lessonData.XapiLessonSettingsData);
                writer.Write("LocalizationData", lessonData.LocalizationData);
                writer.Write("GenerationInfo", lessonData.GenerationInfo);
            }

            /// <summary>
            /// version is the file's version number; it drives every branch in DeserializeInternal
            /// and the defaults version chosen here.
            /// </summary>
            public override LessonData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var lessonData = new LessonData();

                if (version < 238)
                {
                    lessonData.DefaultsVersion = version;
                }
                else
                {
                    lessonData.DefaultsVersion = reader.Read<int>("DefaultsVersion");
                }

                int? oldDefaultsVersion;

                // The catch treats InvalidOperationException as meaning no current value is set.
                // That state is remembered as null and restored the same way.
                try
                {
                    oldDefaultsVersion = ModestTree.Util.DefaultsVersion.GetCurrentValue();
                }
                catch (InvalidOperationException)
                {
                    oldDefaultsVersion = null;
                }

                try
                {
                    // The lesson's defaults version stays current for the whole of
                    // DeserializeInternal, so anything that queries DefaultsVersion during the
                    // nested reads sees this lesson's value rather than the caller's.
                    ModestTree.Util.DefaultsVersion.SetCurrentValue(lessonData.DefaultsVersion);
                    DeserializeInternal(version, reader, lessonData);
                    return lessonData;
                }
                finally
                {
                    // Runs on both success and exception, so a failed or nested load doesn't leave
                    // the current DefaultsVersion changed for later code.
                    ModestTree.Util.DefaultsVersion.SetCurrentValue(oldDefaultsVersion);
                }
            }

            /// <summary>
            /// Reads keys in the same order they are written. Each version-gated block either reads
            /// the key, creates a default, or migrates an older format. The localization steps near
            /// the end depend on LocalizationData and the states already being loaded.
            /// </summary>
            void DeserializeInternal(int version, ISerializationReader reader, LessonData lessonData)
            {
                lessonData.MasterStateData = reader.Read<StateData>("MasterState");
                lessonData.States = reader.Read<List<StateData>>("States");

                // A state's Parent may be a separate object that only has the same Id as the
                // master state. Such parents are replaced with the MasterStateData instance
                // itself, so every state with the master's Id as parent ends up pointing at the
                // single master object.
                foreach (var stateData in lessonData.States)
                {
                    if (stateData.Parent != null && stateData.Parent.Id == lessonData.MasterStateData.Id)
                    {
                        if (!ReferenceEquals(lessonData.MasterStateData, stateData.Parent))
                        {
                            stateData.Parent = lessonData.MasterStateData;
                        }
                    }
                }

                // Files from version 170 up to 243 contain an AnimationGuids entry. It is read and
                // discarded so the key is consumed; its value isn't kept.
                if (version >= 170 && version < 244)
                {
                    reader.Read<List<Guid>>("AnimationGuids");
                }

                if (version < 169)
                {
                    // The default platform data is stored assuming the output is to android, but the game might be playing on a different platform. We resolve this by updating all models to have the settings for both.
                    // The oldest file that we attempt to port uses v168 so we should be fine with this threshold
                    var defaultPlatformData = new PlatformModelAssetData()
                    {
                        Id = Guid.NewGuid(),
                        DefaultModelAssetKey = reader.Read<Guid?>("ModelAssetKey"),
                    };
                    defaultPlatformData.PcPlatformAssetKey = defaultPlatformData.DefaultModelAssetKey;
                    var pcPlatformData = reader.Read<PlatformSpecificData>("PcPlatformData");
                    var androidPlatformData = reader.Read<PlatformSpecificData>("AndroidPlatformData");
                    var iosPlatformData = reader.Read<PlatformSpecificData>("IosPlatformData");
                    var webglPlatformData = reader.Read<PlatformSpecificData>("WebglPlatformData");
                    var wsaPlatformData = reader.Read<PlatformSpecificData>("WsaPlatformData");
                    // Each platform key is taken from that platform's ModelAsset, or is null when
                    // the file has no entry for that platform.
                    defaultPlatformData.PcPlatformAssetKey = pcPlatformData?.ModelAsset;
                    defaultPlatformData.AndroidPlatformAssetKey = androidPlatformData?.ModelAsset;
                    defaultPlatformData.IosPlatformAssetKey = iosPlatformData?.ModelAsset;
                    defaultPlatformData.WebglPlatformAssetKey = webglPlatformData?.ModelAsset;
                    defaultPlatformData.WsaPlatformAssetKey = wsaPlatformData?.ModelAsset;

                // The StandAlone Quest Data was added in version 173
                    if (version > 172)
                    {
                        var standAloneQuestPlatformData = reader.Read<PlatformSpecificData>("StandaloneQuestPlatformAssetKey");
                        defaultPlatformData.StandaloneQuestPlatformAssetKey = standAloneQuestPlatformData?.ModelAsset;
                    }
                    else
                    {
                        var standAloneQuestPlatformData = new PlatformSpecificData();
                        defaultPlatformData.StandaloneQuestPlatformAssetKey = null;
                    }

                    // The converted single entry replaces the whole list, and ModelLoadIndex is
                    // set to 0 because the ModelLoadIndex key is only read for version 169 and
                    // later.
                    lessonData.PlatformModelAssetData = new List<PlatformModelAssetData>()
                    {
                        defaultPlatformData
                    };

                    lessonData.ModelLoadIndex = 0;
                }
                else
                {
                    lessonData.PlatformModelAssetData = reader.Read<List<PlatformModelAssetData>>("PlatformModelAssets");
                }

                // Files up to version 217 have no render pipeline settings, so a new default
                // RenderPipelineSettingsData is used instead.
                if (version > 217)
                {
                    lessonData.RenderPipelineSettingsData = reader.Read<RenderPipelineSettingsData>("RenderPipelineSettingsData");
                }
                else
                {
                    lessonData.RenderPipelineSettingsData = new RenderPipelineSettingsData();
                }

                // Before version 245 the initial state id was stored as a nullable Guid. It is
                // wrapped into a StateId when present, and left null otherwise.
                if (version < 245)
                {
                    var guid = reader.Read<Guid?>("InitialStateId");
                    if (guid.HasValue)
                    {
                        lessonData.InitialStateId = new StateId(guid.Value);
                    }
                }
                else
                {
                    lessonData.InitialStateId = reader.Read<StateId?>("InitialStateId");
                }

                lessonData.LessonName = reader.Read<string>("LessonName");

                // Existed before versions were implemented
                lessonData.CameraSettingsData = reader.Read<CameraSettingsData>("CameraData");

                // WhiteLabelingData starts being read at version 192; older files get a fresh
                // default object, which also gives the version 202 upgrade a non-null value to
                // work on.
                if (version < 192)
                {
                    lessonData.WhiteLabelingData = new WhiteLabelingData();
                }
                else
                {
                    lessonData.WhiteLabelingData = reader.Read<WhiteLabelingData>("WhiteLabelingData");
                }

                lessonData.ArData = reader.Read<ArData>("ArData");

                // Began serializing this version in G4
                // Old versions of the data are handled in the PlatformModelAssetData block.
                if (version >= 169)
                {
                    lessonData.ModelLoadIndex = reader.Read<int>("ModelLoadIndex");
                }

                // Three layouts exist. Below 180 a default is used. From 180 to 213 a single bool
                // was stored and is inverted, so HidePlayerUi true gives AllUiVisibility false.
                // From 214 the full object is read.
                if (version < 180)
                {
                    lessonData.HidePlayerUiData = new HidePlayerUiData();
                }
                else if (version < 214)
                {
                    var hidePlayerUi = reader.Read<bool>("HidePlayerUi");
                    lessonData.HidePlayerUiData = new HidePlayerUiData();
                    lessonData.HidePlayerUiData.AllUiVisibility = !hidePlayerUi;
                }
                else
                {
                    lessonData.HidePlayerUiData = reader.Read<HidePlayerUiData>("HidePlayerUiData");
                }

                // Files older than 159 have all their states reparented to the master state,
                // whatever parent was stored. This runs after the earlier relinking loop and
                // overrides it for those files.
                if (version < 159)
                {
                    foreach (var stateData in lessonData.States)
                    {
                        stateData.Parent = lessonData.MasterStateData;
                    }
                }

                // In each state of these older files whose resolved model state is Animation, this
                // leaves at most one scene object change with animation enabled. Changes enabled
                // with the default animation name are set aside and disabled, and the first change
                // enabled with another name stays on while later ones are turned off. Example:
                // A(default), B(Walk) and C(Run), all enabled, give A off, B on and C off. With
                // only A and D, both using the default name, A is turned back on and D stays off.
                if (version <= 192)
                {
                    //migrate old state data model changes to new state data animations format
                    foreach (StateData state in lessonData.States)
                    {
                        if (state.SceneObjectChanges != null && state.SceneObjectChanges.Count > 0)
                        {
                            StateData.Resolvers.ModelState.GetStateValue(state, out var modelState);

                            if (modelState == StateData.ModelStates.Animation)
                            {
                                // The pooled list only holds this state's default-named changes;
                                // it is returned to the pool once the state has been processed.
                                var animChanges = ListPool<SceneObjectChangeData>.Instance.Spawn();
                                bool animChangeFound = false;
                                foreach (SceneObjectChangeData sceneObjectChangeData in state.SceneObjectChanges.Values)
                                {
                                    // Changes for which GetSceneObjectValue returns false, or
                                    // whose value is false, are left unchanged.
                                    bool hasAnimEnabledOverride = AnimationData.Resolvers.AnimationEnabled.GetSceneObjectValue(sceneObjectChangeData.AnimationData, sceneObjectChangeData.Id, state, out var animationEnabled);
                                    AnimationData.Resolvers.AnimationName.GetSceneObjectValue(sceneObjectChangeData.AnimationData, sceneObjectChangeData.Id, state, out var animName);

                                    if (hasAnimEnabledOverride && animationEnabled)
                                    {
                                        if (animName == AnimationData.Defaults.AnimationName)
                                        {
                                            animChanges.Add(sceneObjectChangeData);
                                            sceneObjectChangeData.AnimationData.AnimationEnabled = false;
                                            continue;
                                        }

                                        if (animChangeFound)
                                        {
                                            sceneObjectChangeData.AnimationData.AnimationEnabled = false;
                                        }
                                        else
                                        {
                                            animChangeFound = true;
                                            sceneObjectChangeData.AnimationData.AnimationEnabled = true;
                                        }
                                    }
                                }

                                // The first default-named change is re-enabled only when no change
                                // with a non-default name kept its animation.
                                if (!animChangeFound && animChanges.Count > 0)
                                {
                                    animChanges[0].AnimationData.AnimationEnabled = true;
                                }

                                ListPool<SceneObjectChangeData>.Instance.Despawn(animChanges);
                            }
                        }
                    }
                }

                // Custom statement settings start being read at version 195, and automatic
                // statement settings at 227. Older files get empty lists, matching the field
                // initializers.
                if (version < 195)
                {
                    lessonData.XapiCustomStatementSettings = new List<XapiCustomStatementSettings>();
                }
                else
                {
                    lessonData.XapiCustomStatementSettings =
                        reader.Read<List<XapiCustomStatementSettings>>("XapiStatementSettings");
                }

                if (version < 227)
                {
                    lessonData.XapiAutomaticStatementSettings = new List<XapiAutomaticStatementSettings>();
                }
                else
                {
                    lessonData.XapiAutomaticStatementSettings =
                        reader.Read<List<XapiAutomaticStatementSettings>>("XapiAutomaticStatementSettings");
                }

                    // Lesson settings start being read at version 196; older files get a fresh
                    // default object.
                    if (version < 196)
                {
                    lessonData.XapiLessonSettingsData = new XapiLessonSettingsData();
                }
                else
                {
                    lessonData.XapiLessonSettingsData =
                        reader.Read<XapiLessonSettingsData>("XapiLessonSettingsData");
                }

                if (version < 197)
                {
                    // localization data is no longer null, as it is now the only entry point into localization
                    // data
                    lessonData.LocalizationData = new LocalizationData();
                    // The single DefaultNoCultureName language is also made the fallback and the
                    // previously selected language, so UpgradeLocalization and the later upgrades
                    // write into it.
                    lessonData.LocalizationData.Translations.Add(LocalizationManager.DefaultNoCultureName, new Dictionary<string, object>());
                    lessonData.LocalizationData.FallbackLanguage = LocalizationManager.DefaultNoCultureName;
                    lessonData.LocalizationData.PreviousSelectedLanguage = LocalizationManager.DefaultNoCultureName;

                    // Must run after the states are loaded, because it rewrites their text fields
                    // into keys within this language.
                    UpgradeLocalization(lessonData);
                }
                else
                {
                    lessonData.LocalizationData = reader.Read<LocalizationData>("LocalizationData");
                }

                // Hint text in lessons older than 202 is moved into the fallback language. This
                // runs after LocalizationData is set, whether it was read or created.
                if (version < 202 && lessonData.WhiteLabelingData != null)
                {
                    UpgradeWhiteLabelingDataLocalization(lessonData);
                }

                // In lessons older than 219, hit point names that hold localization keys are
                // replaced with translated text; this needs LocalizationData and all states to be
                // in place.
                if (version < 219)
                {
                    RemoveHitPointTitleLocalization(lessonData);
                }

                // GenerationInfo is read only from version 203, and stays null for older files.
                if (version >= 203)
                {
                    lessonData.GenerationInfo = reader.Read<string>("GenerationInfo");
                }
            }

            void UpgradeLocalization(LessonData lessonData)
            {
                // Everything was being serialized pre-localization, ensure existing text within nodes is being added
                // to localization data. Each piece of text gets a unique key into the "" language and Localization
                // Data text is updated to the unique key.

                var stringBuilder = new System.Text.StringBuilder();
                var localization = lessonData.LocalizationData.Translations[LocalizationManager.DefaultNoCultureName];

                // The master state is processed before the other states, so on a key collision its
                // text gets the unsuffixed key and later texts get numbered ones.
                UpgradeLocalizationStateData(lessonData.MasterStateData, stringBuilder, localization);

                foreach(var state in lessonData.States)
                {
                    UpgradeLocalizationStateData(state,stringBuilder, localization);
                }
            }

            /// <summary>
            /// Converts each loading-screen hint's Title and Text into localization keys within the
            /// fallback language. The new hint objects receive only these two values. A null Hints
            /// list becomes an empty list.
            /// </summary>
            void UpgradeWhiteLabelingDataLocalization(LessonData lessonData)
            {
                if (lessonData.LocalizationData == null)
                {
                    Log.Error("Attempted to upgrade the White Labeling Data but no Localization Data was found.");
                    return;
                }

                var stringBuilder = new System.Text.StringBuilder();
                // The fallback language must be a key in Translations, otherwise the dictionary
                // indexer throws.
                var localization = lessonData.LocalizationData.Translations[lessonData.LocalizationData.FallbackLanguage];

                var newHints = new List<LoadingScreenHintData>();
                foreach (var hint in lessonData.WhiteLabelingData.Hints ?? new List<LoadingScreenHintData>())
                {
                    var newHint = new LoadingScreenHintData();

                    newHint.Title = UpgradeText(hint.Title, stringBuilder, localization);
                    newHint.Text = UpgradeText(hint.Text, stringBuilder, localization);
                    newHints.Add(newHint);
                }

                lessonData.WhiteLabelingData.Hints = newHints;
            }

            /// <summary>
            /// Null or empty text becomes null and adds no entry. Any other text is stored under a
            /// newly generated key, and the key is returned so the caller replaces the text with
            /// it. Add cannot hit a duplicate key, because GenerateNewStringKey returns only keys
            /// not yet in the dictionary.
            /// </summary>
            string UpgradeText(string text, System.Text.StringBuilder stringBuilder, Dictionary<string,object> localization)
            {
                if (String.IsNullOrEmpty(text))
                {
                    return null;
                    
                }
                
                var key = GenerateNewStringKey(text, stringBuilder, localization);
                
                localization.Add(key, text);
                return key;
            }

            /// <summary>
            /// Builds a readable key from the text, walking it by text element so that combined
            /// characters stay together. Letters and digits are copied, and each run of other
            /// characters after a letter or digit becomes one underscore; leading punctuation is
            /// dropped. Up to 20 elements are taken, underscores included. Example: "Hello, world!"
            /// gives "Hello_world_", and if that key exists, "Hello_world__0", then
            /// "Hello_world__1".
            /// </summary>
            string GenerateNewStringKey(string text, System.Text.StringBuilder stringBuilder, Dictionary<string, object> localization)
            {
                // Concatenate the 20 first char separated by a _
                stringBuilder.Clear();

                int counter = 0;
                bool processedLast = false;
                bool processedSpace = false;

                var textEnumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
                while (textEnumerator.MoveNext() && counter < 20)
                {
                    var textElement = textEnumerator.GetTextElement();
                    // Only the first char of the element is tested, so an element counts as a
                    // letter or digit by its first char; an element can also span several chars,
                    // so the key can be longer than 20 chars.
                    if (char.IsLetterOrDigit(textElement, 0))
                    {
                        stringBuilder.Append(textElement);
                        processedLast = true;
                        processedSpace = false;
                        counter++;
                    }
                    // Else if there is a space, add a _
                    else if (!processedSpace && processedLast)
                    {
                        stringBuilder.Append("_");
                        processedSpace = true;
                        counter++;
                    }
                }

                var str = stringBuilder.ToString();

                // Default value
                if (String.IsNullOrEmpty(str))
                {
                    // Text with no letters or digits, such as "!!!", falls back to this key and is
                    // then numbered with the same suffix rule when it is taken.
                    str = "DEFAULT_LANG_KEY";
                }
                
                int addNumber = 0;
                string defaultValue = str;
                
                while (localization.ContainsKey(str))
                {
                    // The suffix is always added to the unsuffixed base, so the attempts go
                    // base_0, base_1 and so on, never base_0_1.
                    str = String.Format("{0}_{1}", defaultValue, addNumber);
                    addNumber++;
                }

                return str;
            }

            /// <summary>
            /// Moves a media settings object into the localization dictionary under a new Guid
            /// string. The same id is written to the owner's id field and to the object's own
            /// MediaSettingsId, and the owner's reference is then cleared, so the object is
            /// reachable only through the id. When the settings are null, the id is left unchanged.
            /// </summary>
            void UpgradeMediaSettings(ref string id, ref MediaSettings mediaSettings, Dictionary<string,object> localization)
            {
                if (mediaSettings == null)
                {
                    return;
                }

                id = Guid.NewGuid().ToString();
                mediaSettings.MediaSettingsId = id;
                localization.Add(id, mediaSettings);
                mediaSettings = null;
            }

            /// <summary>
            /// Converts one state's Name and Description, its hit point text layers and text or
            /// image actions, and media settings on scene objects, sound objects and tool actions.
            /// Each collection is skipped when null, and all of them share the same dictionary, so
            /// keys are unique across the lesson.
            /// </summary>
            void UpgradeLocalizationStateData(StateData stateData, System.Text.StringBuilder stringBuilder, Dictionary<string,object> localization)
            {
                stateData.Name = UpgradeText(stateData.Name, stringBuilder, localization);
                stateData.Description = UpgradeText(stateData.Description, stringBuilder, localization);

                if (stateData.HitPointChanges != null)
                {
                    foreach (var hitPointChangeData in stateData.HitPointChanges.Values)
                    {
                        foreach (var layerChange in hitPointChangeData.LayerChanges)
                        {
                            // The text-layer and image-layer checks are independent; a layer
                            // change of any other type is left as it is.
                            if (layerChange is HitPointTextLayerChangeData textLayer)
                            {
                                textLayer.Text = UpgradeText(textLayer.Text, stringBuilder, localization);
                                
                                var textActionData = textLayer.TextActionData;
                                if (textActionData != null)
                                {
                                    textActionData.Label = UpgradeText(textActionData.Label, stringBuilder, localization);
                                    textActionData.Title = UpgradeText(textActionData.Title, stringBuilder, localization);
                                    textActionData.Description =
                                        UpgradeText(textActionData.Description, stringBuilder, localization);

                                    UpgradeMediaSettings(ref textActionData.MediaSettingsId, ref textActionData.MediaSettings,
                                        localization);
                                }
                            }

                            if (layerChange is HitPointImageLayerChangeData imageLayer)
                            {
                                UpgradeMediaSettings(ref imageLayer.MediaSettingsId, ref imageLayer.MediaSettings,
                                    localization);

                                var imageActionData = imageLayer.ImageActionData;
                                if (imageActionData != null)
                                {
                                    imageActionData.Label = UpgradeText(imageActionData.Label, stringBuilder, localization);
                                    imageActionData.Title = UpgradeText(imageActionData.Title, stringBuilder, localization);
                                    imageActionData.Description =
                                        UpgradeText(imageActionData.Description, stringBuilder, localization);

                                    UpgradeMediaSettings(ref imageActionData.MediaSettingsId, ref imageActionData.MediaSettings,
                                        localization);
                                }
                            }
                        }
                    }
                }

                if (stateData.SceneObjectChanges != null)
                {
                    foreach (var sceneObjectChangeData in stateData.SceneObjectChanges.Values)
                    {
                        UpgradeMediaSettings(ref sceneObjectChangeData.MediaSettingsId, ref sceneObjectChangeData.MediaSettings, localization);

                        if (sceneObjectChangeData.ActionData != null)
                        {
                            UpgradeMediaSettings(ref sceneObjectChangeData.ActionData.MediaSettingsId, ref sceneObjectChangeData.ActionData.MediaSettings, localization);
                        }
                    }
                }

                if (stateData.SoundObjectChanges != null)
                {
                    foreach (var soundObjectChangeData in stateData.SoundObjectChanges.Values)
                    {
                        UpgradeMediaSettings(ref soundObjectChangeData.MediaSettingsId, ref soundObjectChangeData.MediaSettings, localization);
                    }
                }

                if (stateData.ToolActions != null)
                {
                    foreach (var toolActionData in stateData.ToolActions)
                    {
                        UpgradeMediaSettings(ref toolActionData.IconSettingsId, ref toolActionData.IconSettings, localization);

                        if (toolActionData.ActionData != null)
                        {
                            UpgradeMediaSettings(ref toolActionData.ActionData.MediaSettingsId, ref toolActionData.ActionData.MediaSettings, localization);
                        }
                    }
                }
            }

            /// <summary>
            /// Includes the master state along with the other states. Each non-null hit point Name
            /// is treated as a key: the fallback language's translation is used first, otherwise
            /// the first language in dictionary order that has it. If no language has the key, the
            /// name is left unchanged.
            /// </summary>
            void RemoveHitPointTitleLocalization(LessonData lessonData)
            {
                // If the fallback language isn't in Translations, defaultTranslations stays null
                // and only the search through all languages is used.
                lessonData.LocalizationData.Translations.TryGetValue(lessonData.LocalizationData.FallbackLanguage, out var defaultTranslations);

                var allStates = new List<StateData>() { lessonData.MasterStateData};
                allStates.AddRange(lessonData.States);

                foreach (var stateData in allStates)
                {
                    if (stateData.HitPointChanges != null)
                    {
                        foreach (var hitPointChangeData in stateData.HitPointChanges.Values)
                        {
                            var hitPointName = hitPointChangeData.Name;
                            if (hitPointName != null)
                            {
                                // Set default translation
                                if (defaultTranslations != null && defaultTranslations.TryGetValue(hitPointName, out var value))
                                {
                                    // Stored values are objects; non-string values fail the
                                    // assertion.
                                    Assert.That(value is string, $"Default Translation HitPoint name type expected to be string, is '{value.GetType()}' instead");
                                    hitPointChangeData.Name = value as string;
                                }
                                else
                                {
                                    // Set first translation that exists to the name property
                                    foreach (var translations in lessonData.LocalizationData.Translations.Values)
                                    {
                                        if (translations.TryGetValue(hitPointName, out value))
                                        {
                                            Assert.That(value is string, $"Translation HitPoint name type expected to be string, is '{value.GetType()}' instead");
                                            hitPointChangeData.Name = value as string;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
