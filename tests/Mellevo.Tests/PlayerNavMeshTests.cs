using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;
using static Mellevo.Tests.PlayerLessonTests;

namespace Mellevo.Tests
{
    public class PlayerNavMeshTests
    {
        // A lesson whose part "Body" is its nav mesh (the floor to walk on), in the given camera mode.
        static PublishData NavMeshLesson(CameraSettingsData.CameraType mode)
        {
            var lesson = MakeLesson(State("Intro"));
            lesson.CameraData.DefaultCameraMode = mode;
            lesson.CameraData.NavMeshObjects = new List<Pid> { Body };
            lesson.CameraData.NavMeshUserHeight = 1.7f;
            return lesson;
        }

        [Fact]
        public void InALessonOfTheNavMeshWalkTheWKeyWalksTheCameraForwardOnTheMeshAtTheUserHeight()
        {
            using var built = BuildPlayer(NavMeshLesson(CameraSettingsData.CameraType.NavMeshFirstPerson));
            var camera = built.Resolve<PlayerCamera>();
            // The part's model carries its collider, a floor whose top is at 0.05 (the art is not here).
            built.Model.transform.Find("Body").gameObject.AddComponent<BoxCollider>().size = new Vector3(20, 0.1f, 20);
            built.Frames(60);
            var before = camera.Position;
            var exceptions = new List<string>();
            var log = MultiplayerTests.RecordExceptions(exceptions);
            Application.logMessageReceived += log;

            try
            {
                // A press on the view takes the mouse look and the keys, as a user clicks into it.
                MouseInput.Click((Component)built.Resolve<ExplorerViewport>().Viewport, () => built.Frames(2));
                Input.SetKey(KeyCode.W, true);
                built.Frames(10);
            }
            finally
            {
                Input.SetKey(KeyCode.W, false);
                Application.logMessageReceived -= log;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            Assert.True(camera.Position.z > before.z + 0.1f, before + " -> " + camera.Position);
            Assert.Equal(0.05f + 1.7f, camera.Position.y, 3);
            // The crosshair is drawn while the mouse look holds the cursor.
            Assert.Empty(exceptions);
        }

        [Fact]
        public void ALessonOfTheOnScreenNavMeshWalkStartsInThatMode()
        {
            using var built = BuildPlayer(NavMeshLesson(CameraSettingsData.CameraType.NavMeshOnScreenFirstPerson));

            Assert.True(built.Player.IsLoaded.Value);
            Assert.Equal(CameraSettingsData.CameraType.NavMeshOnScreenFirstPerson, built.Resolve<ExplorerSceneController>().ActiveCameraType.Value);
        }
    }
}
