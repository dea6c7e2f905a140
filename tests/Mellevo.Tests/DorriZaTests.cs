using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Input;
using ModestTree.Dalrelor.Unity;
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
            readonly (string Path, System.Type Component)[] _parts;
            readonly System.Type _root;

            public Screen(params (string, System.Type)[] parts) : this(typeof(MgMonoControl), parts)
            {
            }

            public Screen(System.Type root, params (string, System.Type)[] parts)
            {
                _root = root;
                _parts = parts;
            }

            public string Key => null;

            public GameObject Built { get; private set; }

            public IUiRegistry Create() => Create(null);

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
                UnityEngine.Object.Destroy(registry.Root);
            }
        }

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

        static DiContainer InstallMessagePopup()
        {
            var container = InstallPopups();
            container.Bind<IUiFactory>().WithId("PopupAppearance").FromInstance(new Screen(
                ("OkayButton", typeof(MgButton)), ("OkeyLabel", typeof(MgText)),
                ("Content/DialogContent", typeof(MgInputField))));
            container.BindFactory<PopupOneButton, PopupOneButton.Factory>();
            return container;
        }

        [Fact]
        public void AMessagePopupShowsOnTheWindowStackAndItsButtonAnswersUntilItIsClosed()
        {
            var container = InstallMessagePopup();
            var popup = container.Resolve<PopupOneButton.Factory>().Create();
            PopupOneButton.Result answer = null;
            popup.ResultStream.Subscribe(result => answer = result);

            popup.Show();
            Assert.True(popup.IsVisible);

            var button = popup.PopupBody.transform.Find("OkayButton").GetComponent<MgButton>();
            MgInputDispatcherUtil.Execute(button, MgControlEventsEnum.PointerClick,
                new MgPointerClickArgs { Button = MouseButtons.Left, RawEventData = new ExtendedPointerEventData(null) });
            Assert.Equal(PopupOneButton.Choices.Button, answer.Choice);

            popup.Close(true);
            Assert.True(popup.IsClosed);
            Assert.False(popup.IsVisible);
        }
        static T Part<T>(GameObject toast, string name) where T : Component
        {
            var part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(toast.transform, false);
            return part.AddComponent<T>();
        }

        [Fact]
        public void AToastShowsItsTitleAndMessageAndLeavesWhenItsCloseButtonIsPressed()
        {
            // The toast prefab that the installer asset holds.
            var prefab = new GameObject("Toast", typeof(RectTransform));
            var view = prefab.AddComponent<ToastView>();
            view.Root = prefab.AddComponent<MgViewport>();
            view.CanvasGroup = prefab.AddComponent<CanvasGroup>();
            view.IconPanel = Part<MgViewport>(prefab, "IconPanel");
            view.IconImage = Part<MgImage>(prefab, "IconImage");
            view.TitleText = Part<MgText>(prefab, "TitleText");
            view.CloseButton = Part<MgButton>(prefab, "CloseButton");
            view.MessageText = Part<MgText>(prefab, "MessageText");
            view.BackgroundFill = Part<MgImage>(prefab, "BackgroundFill");
            view.BackgroundBorder = Part<MgImage>(prefab, "BackgroundBorder");
            var settings = Resources.Load<ToastInstaller>("Installers/ToastInstaller").ToastSettings;
            var givenView = settings.ToastView;
            settings.ToastView = view;
            var container = new DiContainer();
            UnityUtilInstaller.InstallFromResource(container);
            MguiInstaller.InstallFromResource(container);
            ToastInstaller.InstallFromResource(container);
            var screen = MouseInput.OnCanvas(container, "Screen");
            var ticks = container.Resolve<TickableManager>();

            container.Resolve<ToastHandler.Factory>().Create(new ToastHandler.Factory.Args
            {
                Parent = screen, Type = ToastHandler.Types.Warning, ToastTitle = "Maintenance",
                ToastMessage = "The server restarts at noon", ToastDurationSeconds = -1, ClosingFadeDurationSeconds = 0,
            });
            var shown = screen.GetChild(0).GetComponent<ToastView>();
            Assert.Equal("Maintenance", shown.TitleText.Text);
            Assert.Equal("The server restarts at noon", shown.MessageText.Text);

            MouseInput.Front(shown.CloseButton);
            MouseInput.Click(shown.CloseButton, () =>
            {
                PlayerLoop.RunFrame();
                ticks.Update();
            });
            PlayerLoop.RunFrame();

            Assert.True(shown == null);
            // The installer asset is shared by later tests: it holds its own toast prefab again.
            settings.ToastView = givenView;
            UnityEngine.Object.Destroy(screen.parent.gameObject);
        }

        static DiContainer InstallAccountDeletion()
        {
            var container = InstallPopups();
            container.Bind<IUiFactory>().WithId("PopupAppearance").FromInstance(new Screen(
                ("MessageText", typeof(MgText)), ("ConfirmButton", typeof(MgButton)), ("ConfirmButtonText", typeof(MgText))));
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
            var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                ApiHelper.AccessToken = (await container.Resolve<PortalHelper>().Login("alice", "alice-pass")).AccessToken;
                var prompt = container.Resolve<AccountDeletionHelper>().PromptForAccountDeletion();
                var built = ((Screen)container.ResolveId<IUiFactory>(screen)).Built;
                var pressed = (button == null ? built.transform : built.transform.Find(button)).GetComponent<MgButton>();

                MgInputDispatcherUtil.Execute(pressed, MgControlEventsEnum.PointerClick,
                    new MgPointerClickArgs { Button = MouseButtons.Left, RawEventData = new ExtendedPointerEventData(null) });
                var clock = Stopwatch.StartNew();
                while (!prompt.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(10))
                {
                    asyncProcessor.Tick();
                    await Task.Delay(10);
                }
                return (await prompt, servers);
            }
            finally
            {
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
                Assert.False(servers.Data.Users.Single(x => x.Username == "alice").DeletionRequested);
            }
        }
    }
}
