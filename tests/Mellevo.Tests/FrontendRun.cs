using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Common;
using Zenject;
using UnityEngine;
using Xunit;
using Program = Mellevo.Player.Program;

namespace Mellevo.Tests
{
    // The program started against the server stand-in (its shipped data or the folder given), run
    // frame by frame as the engine runs it; the user's controls are found on screen by their names.
    internal sealed class FrontendRun : IDisposable
    {
        public readonly Servers.Host Servers;

        public FrontendRun(string data = null)
        {
            Servers = global::Servers.Host.Start("http://127.0.0.1:0", data ?? Path.Combine(AppContext.BaseDirectory, "data"));
            Program.Start("--apiUrl", Servers.ApiUrl);
        }

        // Runs frames until a control of that name is on screen (under a screen of that name if given).
        public T Find<T>(string name, string under = null) where T : Component
        {
            var clock = Stopwatch.StartNew();
            T found;
            while ((found = Shown<T>(name, under)) == null && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
            Assert.True(found != null, $"{name} not shown");
            return found;
        }

        // The newest shown (a popup an earlier test left may still stand).
        public static T Shown<T>(string name, string under = null) where T : Component
        {
            return UnityEngine.Object.FindObjectsOfType<T>(true).LastOrDefault(c => c.gameObject != null
                && c.gameObject.activeInHierarchy && c.name == name && (under == null || Above(c.transform, under)));
        }

        static bool Above(Transform transform, string name)
        {
            for (var parent = transform.parent; parent != null; parent = parent.parent)
            {
                if (parent.name == name)
                {
                    return true;
                }
            }
            return false;
        }

        // Runs frames until the condition holds.
        public static bool Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
            return condition();
        }

        // As a user clicks the log-in screen's username, types it, goes on to the password with Tab,
        // types it and presses "Log in".
        public void SignIn(string username, string password)
        {
            FrontendRun.Click(Find<MgInputField>("Username", "LoginScreen"));
            KeyboardInput.Type(username + "\t" + password);
            FrontendRun.Click(Find<MgButton>("LoginButton", "LoginScreen"));
        }

        // As the user clicks the control with the mouse once its screen is drawn (a frame, the
        // caller's if given): the pointer over it, pressed, a frame, released. A control of a
        // shipped layout is pressed where the layout puts it. A prefab copy's stands as its
        // placeholder does (the art is not here), so it is given its place in front and an image
        // (MouseInput.Front), and a dialog's option row is put in the dialog's Root, where the
        // dialog's art nests it (the placeholder holds it beside Root, off the popup canvas).
        public static void Click(Component control, Action frame = null)
        {
            if (control.GetComponentsInParent<Transform>(true).Any(t => t.name.EndsWith("(Clone)")))
            {
                var dialog = control.GetComponentInParent<DialogPopupViewBase>();
                if (dialog != null)
                {
                    control.GetComponentInParent<DialogOptionView>().transform.SetParent(dialog.Root.transform, false);
                }
                MouseInput.Front(control);
            }
            (frame ?? (() => PlayerLoop.RunFrame()))();
            MouseInput.Click(control, frame);
        }

        public void Dispose()
        {
            FrontendTests.Stop();
            Servers.Dispose();
        }
    }
}
