/*
 * Builds a camera with a fixed mouse delta, points it at a target, switches to the orbit state and
 * runs one tick. It then checks that the camera moved but kept its distance from the target and
 * its focus on it.
 */
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CoreUtilsCameraTests
    {
        class FixedMouseDelta : IMouseDeltaProvider
        {
            public Vector2 GetMouseDelta()
            {
                // A constant non-zero delta makes a single tick move the camera.
                return new Vector2(40, 10);
            }
        }

        [Fact]
        public void OrbitingKeepsTheCameraOnItsFocusPoint()
        {
            var container = new DiContainer();
            // Bound only for injection into MtCamera, so other consumers cannot resolve this Unity
            // camera.
            container.Bind<Camera>().FromInstance(new GameObject("Camera").AddComponent<Camera>()).WhenInjectedInto<MtCamera>();
            container.BindInterfacesAndSelfTo<MtCamera>().AsSingle();
            container.Bind<IMouseDeltaProvider>().To<FixedMouseDelta>().AsSingle();
            ScriptableObjectInstaller<MtCameraInstaller>.InstallFromResource(container);

            var camera = container.Resolve<IMtCamera>();
            var target = new Vector3(0, 0, 10);
            camera.LookAt(target);
            var states = container.Resolve<MtCameraStateManager>();
            states.ChangeState(container.Resolve<CameraOrbitState>());
            states.Tick();

            Assert.NotEqual(Vector3.zero, camera.Position);
            // Precision 3 compares to three decimal places; 10 is the target's distance from the
            // origin.
            Assert.Equal(10f, Vector3.Distance(camera.Position, target), 3);
            Assert.Equal(0f, Vector3.Distance(camera.FocusPoint, target), 3);
        }
    }
}
