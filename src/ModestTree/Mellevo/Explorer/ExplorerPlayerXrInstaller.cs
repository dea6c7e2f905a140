/*
 * Installs the XR player sub-container and marks the project as VR selected. It binds the player
 * facade, stats, and the init, interaction and teleport handlers, plus a highlight manager chosen
 * by the OpenXR render mode. It also binds the standalone player and XR tool bindings, along with
 * the keyboard, content, PC screen overlay and notification handlers and their canvases and UI
 * factories. The serialized Settings supply the prefabs and per-handler settings, while the
 * injected ExplorerXrManager supplies the root panel and camera. ExplorerPlayerXrRunnerInstaller
 * runs it as the only install step of the player facade's sub-container.
 */
using System;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.OpenXR;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo.Explorer
{
	[CreateAssetMenu(
		fileName = "ExplorerPlayerXrInstaller",
		menuName = "Installers/Explorer Player/XrInstaller")]
	public class ExplorerPlayerXrInstaller : ScriptableObjectInstaller<ExplorerPlayerXrInstaller>
	{
		[SerializeField]
		private Settings _settings;

		[NonSerialized]
		[Inject]
		public ExplorerXrManager ExplorerXrManager;

		[NonSerialized]
		[Inject]
		public ProductSceneSettings SceneSettings;

		public override void InstallBindings()
		{
			Log.Info("[XR] Installing User Interface");

			// The flag is written on the injected scene settings during installation, before any
			// of the bindings below are made.
			SceneSettings.Project.IsVrSelected = true;

			MguiInstaller.InstallFromResource(Container);

			Container.Bind<ExplorerPlayerFacade>().AsSingle();

			Container.BindInterfacesAndSelfTo<ExplorerStats>().AsSingle();

			Container.BindInterfacesAndSelfTo<ExplorerPlayerXrInitHandler>().AsSingle();

			Container.BindInterfacesAndSelfTo<ExplorerXrInteractionHandler>().AsSingle();

			Container.BindInterfacesAndSelfTo<ExplorerXrTeleportHandler>().AsSingle();

			// SinglePassInstanced rendering gets SinglePassHighlightManager, while MultiPass and
			// any other mode fall back to LegacyHighlightManager, so exactly one highlight manager
			// is bound.
			switch (OpenXRSettings.Instance.renderMode)
			{
				case OpenXRSettings.RenderMode.SinglePassInstanced:
				{
					Container.BindInterfacesAndSelfTo<SinglePassHighlightManager>().AsSingle();
					break;
				}
				case OpenXRSettings.RenderMode.MultiPass:
				default:
				{
					Container.BindInterfacesAndSelfTo<LegacyHighlightManager>().AsSingle();
					break;
				}
			}

			ExplorerPlayerStandaloneInstaller.Install(Container);

			XrPlayerToolsInstaller.Install(Container);

			XrKeyboardInstaller.InstallFromResource(Container);

			Container.BindInterfacesAndSelfTo<AvatarHandlerXr>().AsSingle();

			Container.BindInterfacesAndSelfTo<SceneInteractionHandler>().AsSingle();

			Container.BindInterfacesAndSelfTo<XrMenuHandler>().AsSingle();

			Container.BindInterfacesAndSelfTo<XrDrawHandler>().AsSingle();

			Container.BindInterfacesAndSelfTo<XrContentHandler>().AsSingle();

			// This binding and the later PC canvas binding both lack an id. WhenInjectedInto keeps
			// them apart, so XrContentHandler gets a new instance of the content canvas prefab and
			// XrPcScreenOverlayHandler gets the PC canvas prefab.
			Container.Bind<MgCanvas>()
			         .FromComponentInNewPrefab(_settings.XrContentCanvasPrefab)
			         .WhenInjectedInto<XrContentHandler>();

			// Only XrContentHandler sees this factory, and each window it creates takes a canvas
			// and a parent transform.
			Container.BindFactory<MgCanvas, Transform, WorldContentWindow, WorldContentWindow.Factory>().WhenInjectedInto<XrContentHandler>();

			Container.BindUiFactory("PlayerUiDisplayInfoPopup@DisplayInfoPopup").WhenInjectedInto<ContentWindow>();

			Container.BindInterfacesAndSelfTo<XrPcScreenOverlayHandler>().AsSingle();

			Container.BindUiFactory("VrPcScreenOverlay@VrPcScreenOverlay")
			         .WhenInjectedInto<XrPcScreenOverlayHandler>();

			Container.Bind<MgCanvas>()
			         .FromComponentInNewPrefab(_settings.PcCanvasPrefab)
			         .WhenInjectedInto<XrPcScreenOverlayHandler>();

			// The teleport and notification settings come only from the serialized asset, and each
			// is scoped to its own handler.
			Container.BindInstance(_settings.ExplorerXrTeleportHandler).WhenInjectedInto<ExplorerXrTeleportHandler>();

			Container.BindInterfacesAndSelfTo<XrNotificationHandler>().AsSingle();

			Container.BindFactory<MgCanvas, Transform, NotificationWindowView, NotificationWindowView.Factory>().WhenInjectedInto<XrNotificationHandler>();

			Container.BindUiFactory("XplorerPlayerMenuTemplates@NotificationWindow").WhenInjectedInto<NotificationWindowView>();

			Container.BindInstance(_settings.XrNotificationHandler).WhenInjectedInto<XrNotificationHandler>();

			// The root panel comes from ExplorerXrManager and is exposed under the "RootPanel" id
			// to anything in this container.
			Container.BindInstance(ExplorerXrManager.RootPanel)
			         .WithId("RootPanel")
			         .AsSingle();

			// Only PlayerUi receives this "PopupCanvas", resolved from the "VrMenuCanvas" that
			// XrInstaller binds in the runner's scene container.
			Container.Bind<MgCanvas>().WithId("PopupCanvas")
			         .FromResolve("VrMenuCanvas")
			         .WhenInjectedInto<PlayerUi>();

			Container.BindInterfacesAndSelfTo<XrPlayerCamera>().AsSingle();

			Container.Bind<Camera>().FromInstance(ExplorerXrManager.Camera)
			         .WhenInjectedInto<XrPlayerCamera>();

			InstallVrQualitySettings();
		}

		private void InstallVrQualitySettings()
		{
			var sleepTimeout = UnityPlatformHelper.IsMobile
				? QualitySettingsManager.SleepTimeout.Sleep
				: QualitySettingsManager.SleepTimeout.NeverSleep;
			Container.BindInstance(sleepTimeout).WhenInjectedInto<QualitySettingsManager>();
		}

		/// <summary>
		/// These values are set on the asset: the two canvas prefabs instantiated above and the
		/// settings objects handed to the teleport and notification handlers.
		/// </summary>
		[Serializable]
		public class Settings
		{
			public GameObject XrContentCanvasPrefab;
			public GameObject PcCanvasPrefab;
			public ExplorerXrTeleportHandler.Settings ExplorerXrTeleportHandler;
			public XrNotificationHandler.Settings XrNotificationHandler;
		}
	}
}
