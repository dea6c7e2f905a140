/*
 * Registers a serializer with the Zenject container for each listed player data class and enum.
 * Each call pairs a C# type with a name string and a number, both passed as given to
 * InstallSerializer or InstallSerializerEnum. Class types are paired with a serializer class
 * nested in that type, while enums are registered by type alone. PreserveHack builds no state and
 * returns nothing. It only constructs and discards closed generic collection and primitive
 * serializers, so that those generic types are referenced in compiled code.
 */
using ModestTree.Util;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Derives from Zenject's Installer&lt;T&gt;, so the installer can be installed by its type,
    /// and InstallBindings works against the inherited Container.
    /// </summary>
    public class ExplorerPlayerDataInstaller : Installer<ExplorerPlayerDataInstaller>
    {
        /// <summary>
        /// No call here is conditional, so every type listed is bound each time InstallBindings
        /// runs.
        /// </summary>
        public override void InstallBindings()
        {
            // The first argument is a literal string rather than something taken from typeof.
            // Renaming a C# class therefore leaves its registered name unchanged.
            Container.InstallSerializer<LessonData, LessonData.Serializer>("LessonData", 645654105);
            Container.InstallSerializer<PublishData, PublishData.Serializer>("PublishData", 292927505);
            Container.InstallSerializer<StateId, StateId.Serializer>("StateId", 654873248);
            Container.InstallSerializer<Pid, Pid.Serializer>("Pid", 468432155);
            Container.InstallSerializer<StateData, StateData.Serializer>("StateData", 875738886);
            // The name here differs from the type: RenderPipelineSettingsData is registered as
            // "RenderData", and CameraSettingsData on the next line as "CameraData". The strings,
            // not the type names, are what get passed in.
            Container.InstallSerializer<RenderPipelineSettingsData, RenderPipelineSettingsData.Serializer>("RenderData", 883134719);
            Container.InstallSerializer<CameraSettingsData, CameraSettingsData.Serializer>("CameraData", 564238397);
            Container.InstallSerializer<ArData, ArData.Serializer>("ArData", 456814197);
            Container.InstallSerializer<PlatformSpecificData, PlatformSpecificData.Serializer>("PlatformSpecificData", 645654827);
            Container.InstallSerializer<PlatformModelAssetData, PlatformModelAssetData.Serializer>("PlatformModelAssetData", 797527739);
            Container.InstallSerializer<WhiteLabelingData, WhiteLabelingData.Serializer>("WhiteLabelingData", 325627874);
            Container.InstallSerializer<LoadingScreenHintData, LoadingScreenHintData.Serializer>("LoadingScreenHintData", 298549631);
            // LocalizationData is registered under "LocalizerData", not under its own type name.
            Container.InstallSerializer<LocalizationData, LocalizationData.Serializer>("LocalizerData", 215448484);
            Container.InstallSerializer<HidePlayerUiData, HidePlayerUiData.Serializer>("HidePlayerUiData", 358346223);
            Container.InstallSerializer<CameraChangeData, CameraChangeData.Serializer>("CameraChangeData", 129031222);
            Container.InstallSerializer<SceneObjectChangeData, SceneObjectChangeData.Serializer>("SceneObjectChangeData", 214550292);
            Container.InstallSerializer<SoundObjectData, SoundObjectData.Serializer>("SoundObjectData", 645765419);
            Container.InstallSerializer<ActionData, ActionData.Serializer>("ActionData", 961133103);
            Container.InstallSerializer<ToolActionData, ToolActionData.Serializer>("ToolActionData", 31312321);
            // MediaSettings is registered as "MediaClipSettings". Its PlaybackModes enum further
            // down follows that name ("MediaClipSettings.PlaybackMode"), but its SoundRolloffMode
            // enum uses the "MediaSettings." prefix.
            Container.InstallSerializer<MediaSettings, MediaSettings.Serializer>("MediaClipSettings", 789494261);
            Container.InstallSerializer<FontSettings, FontSettings.Serializer>("FontSettings", 564458731);
            Container.InstallSerializer<ScriptCallSettings, ScriptCallSettings.Serializer>("ScriptCallSettings", 962424731);
            Container.InstallSerializer<ScriptParameter, ScriptParameter.Serializer>("ScriptParameter", 562407458);
            Container.InstallSerializer<UiElementData, UiElementData.Serializer>("UiElementData", 160142170);
            Container.InstallSerializer<AnimationData, AnimationData.Serializer>("AnimationData", 753303572);
            Container.InstallSerializer<ExpandData, ExpandData.Serializer>("ExpandData", 955564181);
            Container.InstallSerializer<BeaconTeleportData, BeaconTeleportData.Serializer>("BeaconTeleportData", 256583708);
            Container.InstallSerializer<BeaconViewData, BeaconViewData.Serializer>("BeaconViewData", 342476765);
            Container.InstallSerializer<XapiStatementTriggerData, XapiStatementTriggerData.Serializer>("XapiStatementTriggerData", 468294572);
            Container.InstallSerializer<XapiAutomaticStatementSettings, XapiAutomaticStatementSettings.Serializer>("XapiAutomaticStatementSettings", 681471889);
            // Enum registrations take only the enum type, with no serializer class supplied
            // alongside it.
            Container.InstallSerializerEnum<XapiAutomaticStatementTriggerTypes>("XapiAutomaticStatementTriggerTypes", 208548824);
            Container.InstallSerializerEnum<XapiAutomaticDescriptionType>("XapiAutomaticDescriptionType", 536520790);
            Container.InstallSerializerEnum<XapiAutomaticActivityNameType>("XapiAutomaticActivityNameType", 785584616);
            // XapiCustomStatementSettings is registered under the shorter name
            // "XapiStatementSettings".
            Container.InstallSerializer<XapiCustomStatementSettings, XapiCustomStatementSettings.Serializer>("XapiStatementSettings", 885326215);
            // The four trigger classes registered here derive from XapiStatementTriggerData, which
            // is registered above as the abstract base.
            Container.InstallSerializer<OnStateEnterTriggerData, OnStateEnterTriggerData.Serializer>("OnStateEnterTriggerData", 533655907);
            Container.InstallSerializer<OnStateExitTriggerData, OnStateExitTriggerData.Serializer>("OnStateExitTriggerData", 390619237);
            Container.InstallSerializer<OnClickTriggerData, OnClickTriggerData.Serializer>("OnClickTriggerData", 351395364);
            Container.InstallSerializer<OnAnimationFinishedTriggerData, OnAnimationFinishedTriggerData.Serializer>("OnAnimationFinishedTriggerData", 298442267);
            Container.InstallSerializer<XapiLessonSettingsData, XapiLessonSettingsData.Serializer>("XapiLessonSettingsData", 217878625);
            Container.InstallSerializer<HitPointTemplateData, HitPointTemplateData.Serializer>("HitPointTemplateData", 544177710);
            // The layer base class is registered alongside its three layer subclasses, and each
            // gets its own Serializer and name. The change-data layers below follow the same
            // base-plus-three pattern.
            Container.InstallSerializer<HitPointTemplateLayerDataBase, HitPointTemplateLayerDataBase.Serializer>("HitPointTemplateLayerDataBase", 654849111);
            Container.InstallSerializer<HitPointImageLayerData, HitPointImageLayerData.Serializer>("HitPointImageLayerData", 802190222);
            Container.InstallSerializer<HitPointTargetLineLayerData, HitPointTargetLineLayerData.Serializer>("HitPointTargetLineLayerData", 277279644);
            Container.InstallSerializer<HitPointTextLayerData, HitPointTextLayerData.Serializer>("HitPointTextLayerData", 726091116);
            // HitPointChangeData takes the name "HitPointChangeDataV2". The plain name
            // "HitPointChangeData" goes to LegacyHitPointChangeData at the end of this method, so
            // the two classes keep distinct names.
            Container.InstallSerializer<HitPointChangeData, HitPointChangeData.Serializer>("HitPointChangeDataV2", 147363201);
            Container.InstallSerializer<HitPointLayerChangeDataBase, HitPointLayerChangeDataBase.Serializer>("HitPointLayerChangeDataBase", 550193556);
            Container.InstallSerializer<HitPointImageLayerChangeData, HitPointImageLayerChangeData.Serializer>("HitPointImageLayerChangeData", 708424329);
            Container.InstallSerializer<HitPointTargetLineLayerChangeData, HitPointTargetLineLayerChangeData.Serializer>("HitPointTargetLineLayerChangeData", 661015873);
            Container.InstallSerializer<HitPointTextLayerChangeData, HitPointTextLayerChangeData.Serializer>("HitPointTextLayerChangeData", 597490634);
            // Nested enums are named "Outer.Enum". The outer part matches the registration name of
            // the containing class, which is why CameraSettingsData's enums below start with
            // "CameraData.".
            Container.InstallSerializerEnum<StateData.ModelStates>("StateData.ModelStates", 555510538);
            Container.InstallSerializerEnum<StateData.CameraTransitionOrders>("StateData.CameraTransitionOrders", 346204050);
            Container.InstallSerializerEnum<StateData.CameraTransitionStyles>("StateData.CameraTransitionStyles", 829689250);
            Container.InstallSerializerEnum<ArData.SurfaceTrackingType>("ArData.SurfaceTrackingType", 274575275);
            Container.InstallSerializerEnum<CameraSettingsData.CameraType>("CameraData.CameraType", 10069262);
            Container.InstallSerializerEnum<CameraSettingsData.InputType>("CameraData.InputType", 387582825);
            Container.InstallSerializerEnum<XapiLessonSettingsData.LrsConfig>("XapiLessonSettingsData.LrsConfig", 340981388);
            Container.InstallSerializerEnum<SceneObjectChangeData.OverlayTypes>("SceneObjectChangeData.OverlayTypes", 526323715);
            Container.InstallSerializerEnum<ActionData.ActionTypes>("ActionData.ActionTypes", 679711832);
            Container.InstallSerializerEnum<ActionData.PopupAlignment>("ActionData.PopupAlignment", 289154300);
            Container.InstallSerializerEnum<ExpandData.ExpansionMethods>("ExpandData.ExpansionMethods", 573952280);
            Container.InstallSerializerEnum<AnimationData.AnimationPlayModes>("AnimationData.AnimationPlayModes", 767846601);
            Container.InstallSerializerEnum<MediaSettings.PlaybackModes>("MediaClipSettings.PlaybackMode", 458762154);
            Container.InstallSerializerEnum<MediaSettings.SoundRolloffMode>("MediaSettings.SoundRolloffMode", 645722245);
            Container.InstallSerializerEnum<FontSettings.Styles>("FontSettings.Styles", 474623920);

            // Installed for legacy action data
            Container.InstallSerializer<PermissionData, PermissionData.PermissionsSerializer>("PermissionData", 605476255);
            // These four action classes are registered under names that drop the "Action" part of
            // the type name, for example AudioActionData as "AudioData".
            Container.InstallSerializer<AudioActionData, AudioActionData.Serializer>("AudioData", 665137897);
            Container.InstallSerializer<ImageActionData, ImageActionData.Serializer>("ImageData", 869703531);
            Container.InstallSerializer<InfoActionData, InfoActionData.Serializer>("InfoData", 850854296);
            Container.InstallSerializer<VideoActionData, VideoActionData.Serializer>("VideoData", 990098390);

            // Installed for drawing
            Container.InstallSerializer<DrawShapeData, DrawShapeData.Serializer>("DrawShapeData", 546987136);

            // Installed for legacy hit points
            Container.InstallSerializer<LegacyHitPointChangeData, LegacyHitPointChangeData.Serializer>("HitPointChangeData", 945325656);
            // The enum's name prefix is "HitPointChangeData.", matching the registration name
            // given to LegacyHitPointChangeData on the line above.
            Container.InstallSerializerEnum<LegacyHitPointChangeData.BackgroundTypeEnum>("HitPointChangeData.BackgroundTypeEnum", 84618840);
        }

        /// <summary>
        /// The [Preserve] attribute marks this method to be kept in the build. Each statement
        /// creates a serializer instance and drops it at once, so the method's only effect is the
        /// references it contains to these closed generic types.
        /// </summary>
        [Preserve]
        public void PreserveHack()
        {
            // Each DictionarySerializer is followed by a KeyValuePairSerializer with the same key
            // and value types, so both generic forms are referenced together.
            new DictionarySerializer<string, System.Guid>();
            new KeyValuePairSerializer<string, System.Guid>();
            new DictionarySerializer<System.Guid, ActionData>();
            new KeyValuePairSerializer<System.Guid, ActionData>();
            new DictionarySerializer<string, bool>();
            new KeyValuePairSerializer<string, bool>();
            new DictionarySerializer<System.Guid, ToolActionData>();
            new KeyValuePairSerializer<System.Guid, ToolActionData>();

            // List serializers here use element types that are registered in InstallBindings, such
            // as Pid, StateData and ActionData.
            new ListSerializer<Pid>();
            new ListSerializer<StateData>();
            // Sorted lists are keyed by Pid for SceneObjectChangeData and by Guid for
            // HitPointChangeData. KeyValuePairSerializer instances with the same type pairs are
            // created a few lines below.
            new SortedListSerializer<Pid, SceneObjectChangeData>();
            new SortedListSerializer<System.Guid, HitPointChangeData>();
            new ListSerializer<ActionData>();
            new ListSerializer<ToolActionData>();
            new ListSerializer<XapiCustomStatementSettings>();
            new ListSerializer<XapiStatementTriggerData>();
            new ListSerializer<LoadingScreenHintData>();
            // These two lists use the abstract-looking layer base types as their element types,
            // matching the base classes registered in InstallBindings.
            new ListSerializer<HitPointTemplateLayerDataBase>();
            new ListSerializer<HitPointLayerChangeDataBase>();

            new KeyValuePairSerializer<Pid, SceneObjectChangeData>();
            new KeyValuePairSerializer<System.Guid, HitPointChangeData>();

            // Hit point dictionaries
            new DictionarySerializer<string, object>();
            new KeyValuePairSerializer<string, object>();

            // Enum types are referenced through PrimitiveSerializer here, in addition to their
            // InstallSerializerEnum registrations.
            new PrimitiveSerializer<StateData.ModelStates>();
            new PrimitiveSerializer<ArData.SurfaceTrackingType>();
            new PrimitiveSerializer<CameraSettingsData.CameraType>();
            new PrimitiveSerializer<CameraSettingsData.InputType>();
            new PrimitiveSerializer<XapiLessonSettingsData.LrsConfig>();
            new PrimitiveSerializer<SceneObjectChangeData.OverlayTypes>();
            new PrimitiveSerializer<ActionData.ActionTypes>();
            new PrimitiveSerializer<ExpandData.ExpansionMethods>();
            new PrimitiveSerializer<AnimationData.AnimationPlayModes>();
            new PrimitiveSerializer<MediaSettings.PlaybackModes>();
            new PrimitiveSerializer<FontSettings.Styles>();
            // HorizontalWrapMode, VerticalWrapMode and TextAnchor are UnityEngine enums. They
            // appear only in this method and are not registered in InstallBindings.
            new PrimitiveSerializer<HorizontalWrapMode>();
            new PrimitiveSerializer<VerticalWrapMode>();
            new PrimitiveSerializer<TextAnchor>();

            // Installed for drawing
            new ListSerializer<Vector3>();

            // Installed for legacy action data
            new ListSerializer<AudioActionData>();
            new ListSerializer<ImageActionData>();
            new ListSerializer<InfoActionData>();
            new ListSerializer<VideoActionData>();

            // Installed for legacy hit points
            new SortedListSerializer<System.Guid, LegacyHitPointChangeData>();
            new KeyValuePairSerializer<System.Guid, LegacyHitPointChangeData>();
        }
    }
}
