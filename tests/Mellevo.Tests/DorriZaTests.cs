/*
 * Drives the account deletion popup end to end. Popup layouts come from an in-memory factory that
 * builds named GameObject hierarchies, the popup services are installed in a container, and a
 * local server host answers the portal calls. A press on one of the built buttons decides the
 * answer. The helper's async prompt is pumped by ticking the AsyncProcessor and running player
 * loop frames until it completes. The tests then check the result and the server's record for the
 * user.
 */
using ModestTree.Dalrelor;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Frontend;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class DorriZaTests
    {
        // The popups' art: a screen of named parts, as the exported prefabs give them.
        class Screen : IUiFactory
        {
            /// <summary>
            /// Each part is a slash-separated path below the root, paired with the component its
            /// last object needs.
            /// </summary>
            readonly (string Path, System.Type Component)[] _parts;
            /// <summary>
            /// This component type is added to the root object next to its RectTransform.
            /// </summary>
            readonly System.Type _root;

            /// <summary>
            /// Without a root type, the root gets an MgMonoControl.
            /// </summary>
            public Screen(params (string, System.Type)[] parts) : this(typeof(MgMonoControl), parts)
            {
            }

            public Screen(System.Type root, params (string, System.Type)[] parts)
            {
                _root = root;
                _parts = parts;
            }

            public string Key => null;

            /// <summary>
            /// Holds the root from the latest Create, so the test can find the built controls after
            /// the program has asked for the layout.
            /// </summary>
            public GameObject Built { get; private set; }

            public IUiRegistry Create() => Create(null);

            /// <summary>
            /// For each part, the path is walked one name at a time. A child already there is
            /// reused, and a RectTransform child is created when none exists, so parts sharing a
            /// prefix share their ancestors. The component is added only if the object lacks it, so
            /// naming a node twice doesn't add it twice.
            /// </summary>
            public IUiRegistry Create(Transform parent)
            {
                var root = new GameObject("Root", typeof(RectTransform), _root);
                root.transform.SetParent(parent, false);
                foreach (var (path, component) in _parts)
                {
                    var at = root.transform;
                    foreach (var name in path.Split('/'))
                    {
                        var child = at.Find(name);
                        if (child == null)
                        {
                            child = new GameObject(name, typeof(RectTransform)).transform;
                            child.SetParent(at, false);
                        }
                        at = child;
                    }
                    if (at.GetComponent(component) == null)
                    {
                        at.gameObject.AddComponent(component);
                    }
                }
                Built = root;
                return new UiRegistry(root);
            }

            public void Despawn(IUiRegistry registry)
            {
                // Destroying the root takes every built part with it.
                UnityEngine.Object.Destroy(registry.Root);
            }
        }

        /// <summary>
        /// Installs the Unity utilities, the Mg UI and the DorriZa popup services, plus the
        /// PopupWindow layout.
        /// </summary>
        static DiContainer InstallPopups()
        {
            var container = new DiContainer();
            UnityUtilInstaller.InstallFromResource(container);
            MguiInstaller.InstallFromResource(container);
            DorriZaInstaller.Install(container);
            container.Bind<IUiFactory>().WithId("PopupWindow").FromInstance(new Screen(
                ("Window", typeof(MgMonoControl)), ("Title", typeof(MgText)),
                ("TitleBackground", typeof(MgMonoControl)), ("background", typeof(MgMonoControl)),
                ("Body", typeof(MgMonoControl)), ("Clickblocker", typeof(MgMonoControl))));
            return container;
        }

        static DiContainer InstallAccountDeletion()
        {
            var container = InstallPopups();
            // The popup's content is a message text and one confirm button with its label.
            container.Bind<IUiFactory>().WithId("PopupAppearance").FromInstance(new Screen(
                ("MessageText", typeof(MgText)), ("ConfirmButton", typeof(MgButton)), ("ConfirmButtonText", typeof(MgText))));
            // The close button layout has no parts and its root is itself the MgButton, which is
            // why a null button name presses the root below.
            container.Bind<IUiFactory>().WithId("PopupCloseButton").FromInstance(new Screen(typeof(MgButton)));
            container.BindFactory<AccountDeletionPopup, AccountDeletionPopup.Factory>();
            container.Bind<AccountDeletionHelper>().AsSingle();
            container.DeclareSignal<FrontendToastMessageSignal>();
            ProductSceneSettingsInstaller.Install(container);
            CommonGlobalInstaller.InstallFromResource(container);
            PortalHelperInstaller.Install(container);
            return container;
        }

        // Alice answers the deletion popup with the named button; the helper's answer.
        static async Task<(AccountDeletionPopup.Result, Servers.Host)> AnswerAccountDeletion(string screen, string button)
        {
            var container = InstallAccountDeletion();
            // Port 0 lets the host take a free port, and the real address is read back through
            // ApiUrl.
            var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                // Logging in sets the static access token that later portal calls use.
                ApiHelper.AccessToken = (await container.Resolve<PortalHelper>().Login("alice", "alice-pass")).AccessToken;
                PopupsTests.PopupCanvas(container);
                // The prompt is started but not awaited, so its popup is built and waits for a
                // press.
                var prompt = container.Resolve<AccountDeletionHelper>().PromptForAccountDeletion();
                // This is the Screen bound under the given id; its Built root holds the layout
                // just made.
                var built = ((Screen)container.ResolveId<IUiFactory>(screen)).Built;
                var pressed = (button == null ? built.transform : built.transform.Find(button)).GetComponent<MgButton>();

                PopupsTests.Press(container, pressed);
                // The frames run the program's awaits, which come back in the player loop.
                var clock = Stopwatch.StartNew();
                // The loop gives the prompt up to ten seconds. Each pass ticks the AsyncProcessor,
                // runs one frame and sleeps 10 ms.
                while (!prompt.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    asyncProcessor.Tick();
                    PlayerLoop.RunFrame();
                    System.Threading.Thread.Sleep(10);
                }
                // The host is returned undisposed, so the caller can read its data before
                // disposing it.
                return (await prompt, servers);
            }
            finally
            {
                // The token is cleared whatever the outcome, because ApiHelper's token is static
                // and would otherwise carry into later tests.
                ApiHelper.AccessToken = string.Empty;
            }
        }

        [Fact]
        public async Task AConfirmedAccountDeletionIsRequestedOnThePortalAndAnsweredAsSent()
        {
            var (result, servers) = await AnswerAccountDeletion("PopupAppearance", "ConfirmButton");
            using (servers)
            {
                Assert.True(result.EmailSent);
                Assert.Equal(ToastHandler.Types.Success, result.ToastType);
                // The server has marked the user's deletion request, so the confirm went through
                // the portal.
                Assert.True(servers.Data.Users.Single(x => x.Username == "alice").DeletionRequested);
            }
        }

        [Fact]
        public async Task AClosedAccountDeletionPopupSendsNoRequest()
        {
            var (result, servers) = await AnswerAccountDeletion("PopupCloseButton", null);
            using (servers)
            {
                Assert.False(result.EmailSent);
                // Closing the popup leaves the result unsent and the server's record untouched.
                Assert.False(servers.Data.Users.Single(x => x.Username == "alice").DeletionRequested);
            }
        }
    }
}
