/*
 * Sets up a test harness that can run several Explorer clients side by side. Outside the editor,
 * the installer first adds a log file stream, then installs the serialization and player data
 * bindings. It binds one shared ExplorerClientTestManager together with its inspector settings.
 * Each call to the facade factory builds a fresh subcontainer through ExplorerClientSubInstaller.
 * That subcontainer gets its own ExplorerClient, user factory, portal helper and async processor,
 * so clients created this way share no connection state. ClientTestRow only holds the UI
 * references for one row.
 */
using BestHTTP.WebSocket;
using UnityEngine;
using ModestTree.Util;
using System;
using Zenject;
using UnityEngine.UI;
using UniRx;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Holds inspector-assigned references to the text fields, buttons and toggles of one tester
    /// row; it has no behaviour of its own in this code.
    /// </summary>
    public class ClientTestRow : MonoBehaviour
    {
        public Text UserIdText;
        public Text StatusText;
        public Text MessageText;
        public Text PresenterStatusText;
        public Text MutedStatusText;
        public Button ConnectButton;
        public Button DisconnectButton;
        public Toggle SendUserMessagesToggle;
        public Toggle SendObserverMessagesToggle;
        public Toggle SendPresenterMessagesToggle;
    }

    class ExplorerClientTesterInstaller : MonoInstaller<ExplorerClientTesterInstaller>
    {
        public ExplorerClientTestManager.Settings ExplorerClientTestManager;

        public override void InstallBindings()
        {
            // A log file is added only in player builds. It is placed in the folder above
            // Application.dataPath and named from the local time in yyyy-MM-dd HH-mm-ss form,
            // which contains no colons.
            if (!UnityPlatformHelper.IsEditor)
            {
                var logFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    UnityEngine.Application.dataPath, "..", "Log " + System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt"));
                Log.Info("Client Tester Log: " + logFilePath);
                Log.AddStream(new LogStreamFile(logFilePath));
            }

            SerializationInstaller.Install(Container);
            UnitySerializationInstaller.Install(Container);
            ExplorerPlayerDataInstaller.Install(Container);
            ExplorerMultiplayerDataSerializationInstaller.Install(Container);

            // One manager is shared by the whole container. It is also bound to its interfaces, so
            // Zenject can drive whatever lifecycle interfaces it implements.
            Container.BindInterfacesAndSelfTo<ExplorerClientTestManager>().AsSingle();
            // Exposes the inspector-assigned settings object so the manager can receive it by
            // injection.
            Container.BindInstance(ExplorerClientTestManager).AsSingle();

            // Each Create call builds a new subcontainer and resolves the facade from it, so every
            // facade receives a separate ExplorerClient.
            Container.BindFactory<ExplorerClientTestFacade, ExplorerClientTestFacade.Factory>()
                .FromSubContainerResolve()
                .ByInstaller<ExplorerClientSubInstaller>();
        }

        /// <summary>
        /// AsSingle here means single per subcontainer. It binds no ExplorerUserManager, unlike
        /// ExplorerMultiplayerInstaller.
        /// </summary>
        class ExplorerClientSubInstaller : Installer<ExplorerClientSubInstaller>
        {
            public override void InstallBindings()
            {
                Container.Bind<ExplorerClientTestFacade>()
                    .AsSingle();

                Container.BindInterfacesAndSelfTo<ExplorerClient>()
                    .AsSingle();

                Container.BindFactory<string, ExplorerUser, ExplorerUser.Factory>()
                    .AsSingle();

                PortalHelperInstaller.Install(Container);
                AsyncProcessorInstaller.Install(Container);
            }
        }
    }

    /// <summary>
    /// Exposes the ExplorerClient of the subcontainer it was resolved from, letting the tester
    /// drive that one connection.
    /// </summary>
    internal class ExplorerClientTestFacade : Kernel
    {
        readonly ExplorerUserManager _explorerUserManager;
        readonly ExplorerClient _explorerClient;

        public ExplorerClient ExplorerClient { get { return _explorerClient; } }

        public ExplorerClientTestFacade(ExplorerClient explorerClient)
        {
            _explorerClient = explorerClient;
        }

        public class Factory : PlaceholderFactory<ExplorerClientTestFacade>
        {
        }
    }
}
