using System;
using System.Linq;
using ModestTree;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using UniRx;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;
using static Mellevo.Tests.PlayerLessonTests;

namespace Mellevo.Tests
{
    public class PlayerGrabTests
    {
        [Fact]
        public void WithNoCameraModeInTheLessonTheWKeyFliesTheCameraForward()
        {
            var lesson = MakeLesson(State("Intro"));
            // A lesson that names no camera mode gets the data model's default, first person.
            lesson.CameraData.DefaultCameraMode = null;
            using var built = BuildPlayer(lesson);
            var camera = built.Resolve<PlayerCamera>();
            built.Frames(60);
            var before = camera.Position;

            try
            {
                Input.SetKey(KeyCode.W, true);
                built.Frames(10);
            }
            finally
            {
                Input.SetKey(KeyCode.W, false);
            }

            Assert.True(camera.Position.z > before.z + 0.01f, before + " -> " + camera.Position);
        }

        [Fact]
        public void TheBenchmarkStepsThroughEachStateOnceAndGivesBackTheInput()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro"), State("Engine"), State("Outro")));
            var settings = built.Resolve<ProductSceneSettings>();
            var states = built.Resolve<StateManager>();
            var visited = new System.Collections.Generic.List<string>();
            states.ActiveStateChangedStream.Subscribe(e => visited.Add(e.StateData.Name));
            try
            {
                settings.Benchmark.StateDelaySeconds = 0.01f;
                built.Run(built.Player.RunBenchmark(), 3000);
            }
            finally
            {
                settings.Benchmark.StateDelaySeconds = 0;
            }

            Assert.Equal(new[] { "Engine", "Outro" }, visited);
            Assert.False(built.Resolve<ModestTree.Dalrelor.MgInputManager>().IsPaused);
        }
    }
}
