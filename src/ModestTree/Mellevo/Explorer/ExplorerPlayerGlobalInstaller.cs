/*
 * Runs once per launch. It first sets the window's minimum size and installs voice bindings from
 * their asset. It then binds the UI scheme name, a command-line parser, memory, argument and
 * deep-link handlers, and declares the mute-videos signal. Outside the editor it runs file-log
 * maintenance and adds a platform-specific log stream. The editor parser takes its settings from
 * this asset, while builds use `CommandLineParser`.
 */
using Zenject;
using UnityEngine;
using ModestTree;
using UniRx;
using ModestTree.Util;
using ModestTree.Profiling;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Installer that gets instantited only once per application launch.
    /// </summary>
    [CreateAssetMenu(fileName = "ExplorerPlayerGlobalInstaller", menuName = "Installers/Explorer Player/GlobalInstaller")]
    public class ExplorerPlayerGlobalInstaller : ScriptableObjectInstaller<ExplorerPlayerGlobalInstaller>
    {
        public string UiImporterSchemeName;

        /// <summary>
        /// The minimum window size is 800 by 480 pixels and is applied as soon as bindings are
        /// installed.
        /// </summary>
        private readonly IntVector2 _minSize = new IntVector2(800, 480);

        /// <summary>
        /// This is static, so every instance of the installer times log maintenance under the same
        /// `LogMaintenance` profiling zone.
        /// </summary>
        private static ZoneHandle _zoneLogMaintenance = new ZoneHandle("LogMaintenance");

        public EditorCommandLineParser.Settings EditorCommandLineParserSettings;

        public override void InstallBindings()
        {
            ApplicationWindowSizeHelper.SetWindowMinSize(_minSize);

            ScriptableObjectInstaller<VoipGlobalInstaller>.InstallFromResource(Container);

            // Only `UiBuilderPrefab` receives this string, and only when it asks for the
            // `UiSchemeName` id.
            Container.BindInstance(UiImporterSchemeName).WithId("UiSchemeName").WhenInjectedInto<UiBuilderPrefab>();

            if ( UnityPlatformHelper.IsEditor )
            {
                Container.BindInterfacesAndSelfTo<EditorCommandLineParser>().AsSingle();
                // The settings instance is bound only in the editor, since only
                // `EditorCommandLineParser` is bound there.
                Container.BindInstance(EditorCommandLineParserSettings);
            }
            else
            {
                Container.BindInterfacesAndSelfTo<CommandLineParser>().AsSingle();
            }

            Container.BindInterfacesAndSelfTo<LowMemoryHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<CommonStaticArguments>().AsSingle();
            Container.BindInterfacesAndSelfTo<DeepLinkHandler>().AsSingle();

            SignalExtensions.DeclareSignal<MuteVideosSignal>(Container);

            if (!UnityPlatformHelper.IsEditor)
            {
                // `Auto()` opens the profiling zone, and the `using` block closes it once
                // maintenance returns.
                using (_zoneLogMaintenance.Auto())
                {
                    FileLogHelper.DoMaintenance();
                }

                // On Android, iOS and WSA, log output also goes to the `XplorerLog` file stream.
                // On WebGL it goes to an in-memory string builder. Other non-editor platforms add
                // neither stream.
                if ( UnityPlatformHelper.IsAndroid ||
                    UnityPlatformHelper.IsIos ||
                    UnityPlatformHelper.IsWSA )
                {
                    Log.AddStream(FileLogHelper.GetFileLogStream("XplorerLog"));
                }
                else if ( UnityPlatformHelper.IsWebGL )
                {
                    Log.AddStream(new LogStreamStringBuilder());
                }   
            }
        }
    }
}
