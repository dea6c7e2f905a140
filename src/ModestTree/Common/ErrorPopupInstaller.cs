using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    public class ErrorPopupInstaller : ScriptableObjectInstaller<ErrorPopupInstaller>
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            // Every installer asset found at this resources path gets injected and run, so one can
            // replace the default canvas binding.
            var installersList = Resources.LoadAll<ScriptableObjectInstaller>("Installers/ErrorPopupCanvasInstaller");

            foreach (var installer in installersList)
            {
                Container.Inject(installer);
                installer.InstallBindings();
            }

            // The default canvas is bound only when no custom installer was found, which avoids
            // two bindings for the same id.
            if (installersList.Length == 0)
            {
                Log.Info("No custom error popup installers found, using default");

                Container.Bind<MgCanvas>().WithId("errorPopupCanvas")
                    .FromComponentInNewPrefab(_settings.CanvasPrefab, "ErrorPopupCanvas")
                    .WhenInjectedInto<ErrorPopupHandler>();
            }

            Container.Bind<AssertPopupErrorSender>().AsSingle();

            // One singleton serves all four interfaces, so initialize, tick and dispose reach the
            // same handler.
            Container.Bind(typeof(ErrorPopupHandler), typeof(IInitializable), typeof(ITickable), typeof(IDisposable)).To<ErrorPopupHandler>()
                .AsSingle();

            Container.BindUiFactory("ErrorPopup@Popup")
                .WhenInjectedInto<ErrorPopupHandler>();

            Container.BindUiFactory("details", "ErrorPopup@Details")
                .WhenInjectedInto<ErrorPopupHandler>();

            // Binds the Shift+Alt+Ctrl+F9 test error in every non-WebGL build using this installer.
#if !UNITY_WEBGL
            Container.BindInterfacesTo<ErrorTriggerer>().AsSingle();
#endif
        }

        [Serializable]
        public class Settings
        {
            public MgCanvas CanvasPrefab;
        }
    }
}
