/*
 * Starts the player against locally hosted servers, waits for its main scene, raises a critical
 * error through the project container's handler, and checks that pressing the error screen's quit
 * button raises Application.quitting. The quit handler is removed and the player stopped whatever
 * the outcome.
 */
using System;
using System.IO;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using UnityEngine;
using Xunit;
using Zenject;
using Program = Mellevo.Player.Program;

namespace Mellevo.Tests
{
    public class CommonFourTests
    {
        /// <summary>
        /// Runs up to 2000 player-loop frames, 1 ms apart, and stops as soon as done holds. The
        /// result is one last check of done, so a condition met on the final frame still passes.
        /// </summary>
        static bool Until(Func<bool> done)
        {
            for (var frame = 0; frame < 2000 && !done(); frame++)
            {
                PlayerLoop.RunFrame();
                System.Threading.Thread.Sleep(1);
            }
            return done();
        }

        static T Shown<T>(string name) where T : Component
        {
            // Only an object that has this name and is active in the hierarchy counts. If there is
            // none, the result is null, and the caller's ?. turns that into a failed wait instead
            // of an exception.
            return Array.Find(UnityEngine.Object.FindObjectsOfType<T>(), c => c.gameObject.name == name && c.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TheErrorScreensQuitClosesTheProgram()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var quit = false;
            Action quitting = () => quit = true;
            Application.quitting += quitting;
            try
            {
                Program.Start("--apiUrl", servers.ApiUrl);
                Assert.True(Until(() => Array.Exists(UnityEngine.Object.FindObjectsOfType<SceneContext>(), c => c.gameObject.scene.name == Program.MainScene)));
                // Twenty more frames run after the main scene appears and before the error is
                // raised.
                for (var frame = 0; frame < 20; frame++)
                {
                    PlayerLoop.RunFrame();
                }
                ProjectContext.Instance.Container.Resolve<CriticalErrorHandler>().TriggerCriticalError("Out of disk space");
                Assert.True(Until(() => Shown<MgText>("txt_ButtonQuit")?.text == "Quit"));

                CommonThreeTests.Press(Shown<MgButton>("btn_ButtonQuit"));

                Assert.True(quit);
            }
            finally
            {
                // Removed in finally so that a failed assert does not leave the handler attached
                // to the static event for later tests.
                Application.quitting -= quitting;
                FrontendTests.Stop();
            }
        }
    }
}
