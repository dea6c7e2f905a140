#if MODEST_EXPLORER
using ModestTree.Util;
using Zenject;
using UnityEngine;
using UnityEngine.AI;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerDataInstaller : Installer<ExplorerPlayerDataInstaller>
    {
        public override void InstallBindings()
        {
            Container.InstallSerializer<SceneObjectNetworkChangeData, SceneObjectNetworkChangeData.Serializer>("SceneObjectNetworkChangeData", 465658242);
            Container.InstallSerializer<Pid, Pid.Serializer>("Pid", 468432155);
            Container.InstallSerializer<LessonData, LessonData.Serializer>("LessonData", 645654105);
            Container.InstallSerializer<PublishData, PublishData.Serializer>("PublishData", 292927505);
            Container.InstallSerializer<StateData, StateData.Serializer>("StateData", 875738886);
            Container.InstallSerializer<CameraSettingsData, CameraSettingsData.Serializer>("CameraData", 564238397);
            Container.InstallSerializer<ArData, ArData.Serializer>("ArData", 456814197);
            Container.InstallSerializer<PlatformSpecificData, PlatformSpecificData.Serializer>("PlatformSpecificData", 645654827);
            Container.InstallSerializer<CameraChangeData, CameraChangeData.Serializer>("CameraChangeData", 129031222);
            Container.InstallSerializer<HitPointChangeData, HitPointChangeData.Serializer>("HitPointChangeData", 945325656);
            Container.InstallSerializer<SceneObjectChangeData, SceneObjectChangeData.Serializer>("SceneObjectChangeData", 214550292);

            Container.InstallSerializer<AudioActionData, AudioActionData.Serializer>("AudioData", 665137897);
            Container.InstallSerializer<ImageActionData, ImageActionData.Serializer>("ImageData", 869703531);
            Container.InstallSerializer<InfoActionData, InfoActionData.Serializer>("InfoData", 850854296);
            Container.InstallSerializer<VideoActionData, VideoActionData.Serializer>("VideoData", 990098390);

            Container.InstallSerializer<ActionData, ActionData.Serializer>("ActionData", 961133103);

            Container.InstallSerializer<MediaSettings, MediaSettings.Serializer>("MediaClipSettings", 789494261);
            Container.InstallSerializer<FontSettings, FontSettings.Serializer>("FontSettings", 564458731);
            Container.InstallSerializer<UiElementData, UiElementData.Serializer>("UiElementData", 160142170);
            Container.InstallSerializer<AnimationData, AnimationData.Serializer>("AnimationData", 753303572);
            Container.InstallSerializer<ExpandData, ExpandData.Serializer>("ExpandData", 955564181);
            Container.InstallSerializer<BeaconTeleportData, BeaconTeleportData.Serializer>("BeaconTeleportData", 256583708);
            Container.InstallSerializer<BeaconViewData, BeaconViewData.Serializer>("BeaconViewData", 342476765);

            Container.InstallSerializerEnum<StateData.ModelStates>("StateData.ModelStates", 555510538);
            Container.InstallSerializerEnum<ArData.SurfaceTrackingType>("ArData.SurfaceTrackingType", 274575275);
            Container.InstallSerializerEnum<CameraSettingsData.CameraType>("CameraData.CameraType", 10069262);
            Container.InstallSerializerEnum<CameraSettingsData.InputType>("CameraData.InputType", 387582825);
            Container.InstallSerializerEnum<SceneObjectChangeData.OverlayTypes>("SceneObjectChangeData.OverlayTypes", 526323715);
            Container.InstallSerializerEnum<ActionData.ActionTypes>("ActionData.ActionTypes", 679711832);
            Container.InstallSerializerEnum<ExpandData.ExpansionMethods>("ExpandData.ExpansionMethods", 573952280);
            Container.InstallSerializerEnum<AnimationData.AnimationPlayModes>("AnimationData.AnimationPlayModes", 767846601);
            Container.InstallSerializerEnum<MediaSettings.PlaybackModes>("MediaClipSettings.PlaybackMode", 458762154);


			Container.InstallSerializer<PermissionData, PermissionData.PermissionsSerializer>("PermissionData", 605476255);
		}

#pragma warning disable 169, 219
        [Preserve]
        public void PreserveHack()
        {
            new DictionarySerializer<string, Guid>();
            new KeyValuePairSerializer<string, Guid>();
            new DictionarySerializer<Guid, ActionData>();
            new KeyValuePairSerializer<Guid, ActionData>();
            new ListSerializer<Pid>();
            new ListSerializer<StateData>();
            new ListSerializer<HitPointChangeData>();
            new ListSerializer<SceneObjectChangeData>();
            new ListSerializer<AudioActionData>();
            new ListSerializer<ImageActionData>();
            new ListSerializer<InfoActionData>();
            new ListSerializer<VideoActionData>();
            new PrimitiveSerializer<StateData.ModelStates>();
            new PrimitiveSerializer<ArData.SurfaceTrackingType>();
            new PrimitiveSerializer<CameraSettingsData.CameraType>();
            new PrimitiveSerializer<CameraSettingsData.InputType>();
            new PrimitiveSerializer<SceneObjectChangeData.OverlayTypes>();
            new PrimitiveSerializer<ActionData.ActionTypes>();
            new PrimitiveSerializer<ExpandData.ExpansionMethods>();
            new PrimitiveSerializer<AnimationData.AnimationPlayModes>();
            new PrimitiveSerializer<MediaSettings.PlaybackModes>();
            new PrimitiveSerializer<HorizontalWrapMode>();
            new PrimitiveSerializer<VerticalWrapMode>();
            new PrimitiveSerializer<TextAnchor>();
            new ListSerializer<Vector3>();

            ((GameObject)null).GetComponent<Avatar>();
            ((GameObject)null).GetComponent<ReflectionProbe>();
            ((GameObject)null).GetComponent<LightProbeGroup>();
            new LightProbeGroup();
            new ParticleSystem();
            new ParticleSystemRenderer();
            new LineRenderer();
			
            new NavMeshData();
            new NavMeshAgent();
            new NavMeshObstacle();

            new OcclusionArea();
        }
#pragma warning restore 169, 219
    }
}
#endif
