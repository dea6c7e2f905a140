#if GALMELIA_DEBUG
using System;
using System.Linq;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    public class UguiErrorPopupFromMockInstaller : MonoInstaller
    {
        [SerializeField]
        Settings _settings = null;

        public override void InstallBindings()
        {
            // Remove every handler except the ErrorHandlerLogger
            foreach (var handler in FatalErrorHandlerManager.Handlers.ToList())
            {
                if (!(handler is ErrorHandlerLogger))
                {
                    FatalErrorHandlerManager.RemoveHandler(handler);
                }
            }

            // Ensure that the error popup is created before any other Initializable
            Container.BindExecutionOrder<ErrorPopupHandler>(int.MinValue);

            Container.Bind<ErrorPopupHandler>().AsSingle();

            Container.Bind<IInitializable>().To<ErrorPopupHandler>().AsSingle();

            Container.Bind<ITickable>().To<ErrorPopupHandler>().AsSingle();

            Container.Bind<IDisposable>().To<ErrorPopupHandler>().AsSingle();

            Container.BindUiFactoryMock(_settings.PopupMainPrefab)
                .WhenInjectedInto<ErrorPopupHandler>();

            Container.BindUiFactoryMock(
                "details", _settings.PopupDetailsPrefab).WhenInjectedInto<ErrorPopupHandler>();
        }

        [Serializable]
        public class Settings
        {
            public GameObject PopupDetailsPrefab;
            public GameObject PopupMainPrefab;
        }
    }
}
#endif
