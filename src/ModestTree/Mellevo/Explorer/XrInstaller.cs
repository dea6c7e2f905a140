/*
 * Installs the scene-wide XR rig. It binds left and right controllers under separate ids and gives
 * ExplorerXrManager the origin, camera, teleport provider and headset actions from Settings. It
 * creates new instances of the UI camera, menu canvas and UI prefabs, adds the controller handler
 * and an eagerly created loading handler with its textures, and adds a handler that destroys this
 * installer's GameObject on teardown. The player and frontend installers later resolve the
 * ExplorerXrManager and "VrMenuCanvas" bound here.
 */
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer.PlayerApi;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class XrInstaller : MonoInstaller<XrInstaller>
	{
		[SerializeField]
		private Settings _settings;

		public override void InstallBindings()
		{
			Log.Info("[XR] Installing XrInstaller");

			// Both controllers share the ITeakVrController interface, so a consumer must inject
			// with the matching id to get the left or the right one.
			Container.Bind<ITeakVrController>().WithId("LeftTeakVrController").To<ExplorerTeakLeftVrController>()
			         .AsSingle();

			Container.Bind<ITeakVrController>().WithId("RightTeakVrController").To<ExplorerTeakRightVrController>()
			         .AsSingle();

			Container.BindInterfacesAndSelfTo<ExplorerXrManager>().AsSingle();
			// These scene references are scoped so that only ExplorerXrManager receives them; the
			// camera is bound again for ExplorerXrLoadingHandler further down.
			Container.BindInstance(_settings.HeadsetActions).WhenInjectedInto<ExplorerXrManager>();
			Container.BindInstance(_settings.XrCamera).WhenInjectedInto<ExplorerXrManager>();
			Container.BindInstance(_settings.XrOrigin).WhenInjectedInto<ExplorerXrManager>();
			Container.BindInstance(_settings.TeleportationProvider)
			         .WhenInjectedInto<ExplorerXrManager>();
			// The snap turn provider and the two handler settings below are bound unscoped, so any
			// consumer in this container or its sub-containers can inject them by type.
			Container.BindInstance(_settings.SnapTurnProvider).AsSingle();

			Container.BindInstance(_settings.XrMenuHandler).AsSingle();
			Container.BindInstance(_settings.XrFrontendHandler).AsSingle();

			// Canvas and prefabs
			Container.Bind<Camera>().WithId("UiRenderCamera")
			         .FromComponentInNewPrefab(_settings.XrUiCameraPrefab).AsSingle();

			Container.Bind<MgCanvas>().WithId("VrMenuCanvas")
			         .FromComponentInNewPrefab(_settings.XrUiCanvasPrefab).AsSingle();

			Container.Bind<Transform>().WithId("UiGameObject")
			         .FromComponentInNewPrefab(_settings.XrUiPrefab).AsSingle();

			Container.BindInterfacesAndSelfTo<ExplorerXrControllerHandler>().AsSingle();
			Container.BindInstance(_settings.ExplorerXrControllerHandler)
			         .WhenInjectedInto<ExplorerXrControllerHandler>();

			Container.BindInterfacesAndSelfTo<XrDisposeHandler>().AsSingle();
			Container.BindInstance(gameObject).WhenInjectedInto<XrDisposeHandler>();

			// NonLazy makes the container create the loading handler when it initializes, even if
			// nothing injects it.
			Container.BindInterfacesAndSelfTo<ExplorerXrLoadingHandler>().AsSingle().NonLazy();
			Container.BindInstance(_settings.XrCamera).WhenInjectedInto<ExplorerXrLoadingHandler>();
			// Both textures share the Texture type, so the ids are what tell the loading handler
			// which is which.
			Container.BindInstance(_settings.LoadingTexture).WithId("LoadingTextTexture")
			         .WhenInjectedInto<ExplorerXrLoadingHandler>();
			Container.BindInstance(_settings.LoadingSurroundingTexture).WithId("LoadingSurroundingTexture")
			         .WhenInjectedInto<ExplorerXrLoadingHandler>();
			Container.BindInstance(_settings.LoadingCompositionLayerRoot).WithId("LoadingCompositionLayerRoot")
			         .WhenInjectedInto<ExplorerXrLoadingHandler>();
		}

		/// <summary>
		/// During late dispose it destroys the GameObject it was given, which is this installer's
		/// own GameObject, and then clears the reference.
		/// </summary>
		public class XrDisposeHandler : ILateDisposable
		{
			private GameObject _rootGameObject;

			public XrDisposeHandler(GameObject rootGameObject)
			{
				_rootGameObject = rootGameObject;
			}

			public void LateDispose()
			{
				Object.Destroy(_rootGameObject);
				_rootGameObject = null;
			}
		}

		[System.Serializable]
		public class Settings
		{
			public XROrigin XrOrigin;
			public Camera XrCamera;
			public TeleportationProvider TeleportationProvider;
			public SnapTurnProvider SnapTurnProvider;
			public ExplorerXrManager.HeadsetActions HeadsetActions;
			public ExplorerXrControllerHandler.Settings ExplorerXrControllerHandler;
			public XrFrontendHandler.Settings XrFrontendHandler;
			public XrMenuHandler.Settings XrMenuHandler;
			public GameObject XrUiCanvasPrefab;
			public GameObject XrUiPrefab;
			public GameObject XrUiCameraPrefab;
			public Texture LoadingTexture;
			public Transform LoadingCompositionLayerRoot;
			public Texture LoadingSurroundingTexture;
		}
	}
}
