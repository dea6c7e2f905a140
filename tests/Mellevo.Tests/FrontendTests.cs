using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Frontend;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UniRx;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class FrontendTests
    {
        [Fact]
        public async Task ASignedInSessionRevokedOnThePortalIsToldOverTheHub()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var container = ProjectWideServices();
            ExplorerSignalrInstaller.Install(container);
            PortalHelperInstaller.Install(container);
            container.Resolve<InitializableManager>().Initialize();
            var hub = container.Resolve<ExplorerSignalrClient>();
            var portal = container.Resolve<PortalHelper>();
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            var revoked = false;
            hub.SessionRevoked.Subscribe(_ => revoked = true);

            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                // As the log-in screen signs in by a scanned code.
                var session = await portal.PostQrCode("QR-ALICE-1", "xplorerplayer", "test device");
                var login = await portal.LoginQr("QR-ALICE-1", session.SessionId);
                ApiHelper.AccessToken = login.AccessToken;
                Assert.True(await Until(() => hub.Connected, asyncProcessor));

                Assert.True(await portal.RevokeQrSession(session.SessionId));
                Assert.True(await Until(() => revoked, asyncProcessor));
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                await hub.Disconnect();
            }
        }

        [Fact]
        public async Task TheSignedInUserGetsTheMaintenanceNoticeAsAToastUntilPollingStops()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var container = ProjectWideServices();
            PortalHelperInstaller.Install(container);
            ModestTree.NativeUtils.NativeUtilInstaller.Install(container);
            // As the frontend's core installer binds and declares them.
            container.BindInterfacesAndSelfTo<UserNotificationController>().AsSingle();
            container.BindInterfacesAndSelfTo<ServerMaintenanceController>().AsSingle();
            container.DeclareSignal<FrontendToastMessageSignal>();
            container.Resolve<InitializableManager>().Initialize();
            var portal = container.Resolve<PortalHelper>();
            var notifications = container.Resolve<UserNotificationController>();
            var asyncProcessor = container.Resolve<AsyncProcessor>();
            FrontendToastMessageSignal toast = null;
            container.Resolve<SignalBus>().Subscribe<FrontendToastMessageSignal>(signal => toast = signal);
            using var stop = new CancellationTokenSource();

            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                ApiHelper.AccessToken = (await portal.Login("alice", "alice-pass")).AccessToken;
                var polling = notifications.StartPollingNotifications(1, stop.Token);
                Assert.True(await Until(() => toast != null, asyncProcessor));

                var notice = Assert.Single(notifications.UserNotifications).Value;
                Assert.Equal(PortalHelper.NotificationTypes.ServerMaintenance, notice.type);
                Assert.Equal("Planned maintenance", toast.Title);
                Assert.Equal(ToastHandler.Types.Warning, toast.Type);

                stop.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => polling);
                Assert.Empty(notifications.UserNotifications);
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
            }
        }

        // The project-wide services that the frontend's controllers rest on, as the project-wide
        // installer binds them.
        static DiContainer ProjectWideServices()
        {
            var container = new DiContainer();
            ProductSceneSettingsInstaller.Install(container);
            CommonGlobalInstaller.InstallFromResource(container);
            UnityUtilInstaller.InstallFromResource(container);
            return container;
        }

        static async Task<bool> Until(Func<bool> condition, AsyncProcessor asyncProcessor)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                asyncProcessor.Tick();
                await Task.Delay(10);
            }
            return condition();
        }
    }
}
