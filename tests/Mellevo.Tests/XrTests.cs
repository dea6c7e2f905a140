/*
 * Checks the XR paths of the player when no headset is present and the mouse-driven XR keyboard.
 * The first test wires the entry scene's configuration with VR supported, asks for VR, and steps
 * frames until detection finishes with no device. The second test binds the rig, camera,
 * teleportation and menu objects the XR manager needs and checks that StartXr fails and leaves the
 * rig inactive. The third test installs the keyboard over a UI root, initializes the container,
 * and clicks an input field while frames and tickables are advanced by hand.
 */
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class XrTests
    {
        [Fact]
        public void WithNoHeadsetTheVrChoiceFindsNoDeviceAndTheLessonRunsWithoutVr()
        {
            // The project-wide services it uses, then the entry scene's installer, as the start joins them.
            var container = new DiContainer();
            CommonGlobalInstaller.InstallFromResource(container);
            AsyncProcessorInstaller.Install(container);
            ProductSceneSettingsInstaller.Install(container);
            // The configuration component gets its dependencies through Inject before
            // InstallBindings uses them.
            var configuration = new GameObject("Configuration").AddComponent<ProductConfigurationInstaller>();
            configuration.IsVrSupported = true;
            container.Inject(configuration);
            configuration.InstallBindings();

            var vrSelection = container.Resolve<VrSelectionHandler>();
            // Asking for VR and refreshing starts device detection, which resolves over later
            // frames.
            vrSelection.UserSelection = true;
            vrSelection.Refresh();
            // Up to 20 frames are run, stopping as soon as detection leaves the processing state.
            for (var frame = 0; frame < 20 && vrSelection.DetectionStateStream.Value == VrSelectionHandler.VrDeviceDetectionState.DetectionProcessing; frame++)
            {
                PlayerLoop.RunFrame();
            }

            Assert.Equal(VrSelectionHandler.VrDeviceDetectionState.DetectedNone, vrSelection.DetectionStateStream.Value);
            // The user asked for VR, but with no device the lesson is not started in VR.
            Assert.False(vrSelection.UseVr);
        }

        [Fact]
        public void WithNoHeadsetStartingXrFailsAndLeavesTheRigOff()
        {
            var container = new DiContainer();
            // The rig object is the XROrigin's game object, so its active flag shows whether XR
            // turned it on.
            var rig = new GameObject("XR Origin");
            var menuCanvas = new GameObject("VrMenuCanvas").AddComponent<RectTransform>().gameObject.AddComponent<MgCanvas>();
            container.BindInstance(rig.AddComponent<XROrigin>());
            container.BindInstance(new GameObject("Headset").AddComponent<Camera>());
            container.BindInstance(rig.AddComponent<TeleportationProvider>());
            // The tracked action is an empty InputActionReference with no action assigned.
            container.BindInstance(new ExplorerXrManager.HeadsetActions { IsTrackedAction = ScriptableObject.CreateInstance<InputActionReference>() });
            // These ids are the ones the XR manager's bindings look up.
            container.Bind<MgCanvas>().WithId("VrMenuCanvas").FromInstance(menuCanvas);
            container.Bind<Transform>().WithId("UiGameObject").FromInstance(new GameObject("XrUi").transform);
            container.BindInterfacesAndSelfTo<ExplorerXrManager>().AsSingle();

            var xrManager = container.Resolve<ExplorerXrManager>();

            // StartXr reports failure through its return value rather than throwing.
            Assert.False(xrManager.StartXr());
            Assert.False(rig.activeSelf);
        }

        [Fact]
        public void ClickingAnInputFieldWithTheMouseShowsTheXrKeyboard()
        {
            // The XR player's keyboard as its installer binds it, over the UI it follows, with the
            // player's input manager and UI importer and the project-wide localizer; its container's
            // kernel initializes and ticks it.
            var container = new DiContainer();
            // NullLocalizer stands in for the project-wide localizer.
            container.BindInterfacesAndSelfTo<NullLocalizer>().AsSingle();
            container.BindInstance(new ColorSchemeManager.Settings());
            UnityUtilInstaller.InstallFromResource(container);
            MguiInstaller.InstallFromResource(container);
            UiImporterInstaller.Install(container, null);
            UiImporterMguiInstaller.Install(container);
            container.Bind<Transform>().WithId("UiGameObject").FromInstance(new GameObject("XrUi").transform);
            XrKeyboardInstaller.InstallFromResource(container);
            // The container is initialized before its tickables are resolved and updated during
            // the click.
            container.Resolve<InitializableManager>().Initialize();
            var ticks = container.Resolve<TickableManager>();
            var keyboard = container.Resolve<XrKeyboard>();

            // A screen's input field, and the scene's event system, which keeps the selection.
            var events = new GameObject("EventSystem").AddComponent<EventSystem>();
            var screen = MouseInput.OnCanvas(container, "LoginScreen");
            // The field is parented under the screen with its local layout kept, so it lies on the
            // screen's canvas.
            var field = container.InstantiateComponentOnNewGameObject<MgInputField>("UsernameField");
            field.transform.SetParent(screen, false);
            try
            {
                Assert.False(keyboard.IsKeyboardVisible);
                MouseInput.Front(field);
                // Each step of the click runs a player frame and then ticks the container, which
                // gives the keyboard the chance to react to the new selection.
                MouseInput.Click(field, () =>
                {
                    PlayerLoop.RunFrame();
                    ticks.Update();
                });
                Assert.True(keyboard.IsKeyboardVisible);
            }
            finally
            {
                // The event system and the canvas root above the screen are destroyed, so later
                // tests start without them.
                UnityEngine.Object.DestroyImmediate(events.gameObject);
                UnityEngine.Object.DestroyImmediate(screen.parent.gameObject);
            }
        }
    }
}
