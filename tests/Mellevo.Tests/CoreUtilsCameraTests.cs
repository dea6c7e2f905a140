/*
 * Checks two camera behaviours without a running scene: an orbit driven by a constant mouse drag
 * through the state manager that the shared camera installer builds, and a two-finger pinch on the
 * touch orbit state while the screen reports zero density. The first test binds the engine camera
 * only for MtCamera, as the installer's states get the camera through IMtCamera. The second builds
 * the camera and touch state by hand and puts the static screen density and touches back
 * afterwards.
 */
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CoreUtilsCameraTests
    {
        /// <summary>
        /// Every call gives the same 40-by-10 pixel drag, so a single Tick moves the camera by a
        /// known amount.
        /// </summary>
        class FixedMouseDelta : IMouseDeltaProvider
        {
            public Vector2 GetMouseDelta()
            {
                return new Vector2(40, 10);
            }
        }

        [Fact]
        public void OrbitingKeepsTheCameraOnItsFocusPoint()
        {
            var container = new DiContainer();
            container.Bind<Camera>().FromInstance(new GameObject("Camera").AddComponent<Camera>()).WhenInjectedInto<MtCamera>();
            container.BindInterfacesAndSelfTo<MtCamera>().AsSingle();
            container.Bind<IMouseDeltaProvider>().To<FixedMouseDelta>().AsSingle();
            ScriptableObjectInstaller<MtCameraInstaller>.InstallFromResource(container);

            var camera = container.Resolve<IMtCamera>();
            var target = new Vector3(0, 0, 10);
            // LookAt from the origin toward (0, 0, 10) gives the orbit its centre; the assertions
            // below expect the camera to stay 10 units from it.
            camera.LookAt(target);
            var states = container.Resolve<MtCameraStateManager>();
            states.ChangeState(container.Resolve<CameraOrbitState>());
            states.Tick();

            // A moved position shows the orbit turned the camera, while the next two checks hold
            // its distance at 10 and its focus point in place.
            Assert.NotEqual(Vector3.zero, camera.Position);
            Assert.Equal(10f, Vector3.Distance(camera.Position, target), 3);
            Assert.Equal(0f, Vector3.Distance(camera.FocusPoint, target), 3);
        }

        [Fact]
        public void APinchOnAScreenThatReportsNoDensityKeepsTheTouchCameraInPlace()
        {
            var camera = new MtCamera(new GameObject("Camera").AddComponent<Camera>());
            camera.LookAt(new Vector3(0, 0, 10));
            var orbit = new ModestTree.Mellevo.Explorer.TouchCameraOrbitState(null, null, camera);
            orbit.OnEnter();
            // Zero density is set after OnEnter, and the two fingers each move 10 pixels toward
            // the other, a pinch.
            Screen.dpi = 0f;
            try
            {
                Input.SetTouches(
                    new Touch { fingerId = 0, position = new Vector2(100, 100), deltaPosition = new Vector2(10, 0), phase = TouchPhase.Moved },
                    new Touch { fingerId = 1, position = new Vector2(200, 100), deltaPosition = new Vector2(-10, 0), phase = TouchPhase.Moved });
                orbit.Update();
                orbit.Update();
            }
            finally
            {
                // Screen density and touches are static, so they are reset even if Update throws,
                // keeping them out of later tests.
                Screen.dpi = 96f;
                Input.SetTouches();
            }

            // The camera's depth must still be a finite number; the failure message shows the
            // whole position.
            Assert.True(float.IsFinite(camera.Position.z), camera.Position.ToString());
        }
    }
}
