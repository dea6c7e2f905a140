/*
 * Installs the error popup handler with mock UI factories built from two prefabs in the settings.
 * Before that, it removes every fatal error handler that isn't an ErrorHandlerLogger. The handler
 * gets the lowest possible execution order value, placing it first in the container's ordering.
 */
using System.Linq;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree
{
    public class UguiErrorPopupFromMockInstaller : MonoInstaller
    {
        [SerializeField]
        private Settings _settings = null;

        public override void InstallBindings()
        {
            // Remove debug console handler since error popups is meant for clients
            foreach (var handler in FatalErrorHandlerManager.Handlers.ToList())
            {
                if (!(handler is ErrorHandlerLogger))
                {
                    FatalErrorHandlerManager.RemoveHandler(handler);
                }
            }

            Container.BindExecutionOrder<ErrorPopupHandler>(int.MinValue);

            // Zenject's AsSingle on the same concrete type shares one instance across these four
            // bindings.
            Container.Bind<ErrorPopupHandler>().AsSingle();
            Container.Bind<IInitializable>().To<ErrorPopupHandler>().AsSingle();
            Container.Bind<ITickable>().To<ErrorPopupHandler>().AsSingle();
            Container.Bind<System.IDisposable>().To<ErrorPopupHandler>().AsSingle();

            Container.BindUiFactoryMock(_settings.PopupMainPrefab)
                .WhenInjectedInto<ErrorPopupHandler>();

            Container.BindUiFactoryMock("details", _settings.PopupDetailsPrefab)
                .WhenInjectedInto<ErrorPopupHandler>();
        }

        [System.Serializable]
        public class Settings
        {
            public GameObject PopupDetailsPrefab;
            public GameObject PopupMainPrefab;
        }
    }
}
