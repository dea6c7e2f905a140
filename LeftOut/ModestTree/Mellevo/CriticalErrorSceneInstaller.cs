/*
 * Installs the critical error scene's bindings: UI importer, localization, portal helper and Mgui
 * installers, a FeedbackScreen built in its own subcontainer, a cached canvas from a prefab
 * resource, and the runner. ApplyBindings supplies the runner's Settings. It must run on the
 * scene's container before the runner is resolved, as CriticalErrorHandler does in its LoadScene
 * container callback.
 */
using System;
using ModestTree.Util;
using ModestTree.Mellevo;
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    public class CriticalErrorSceneInstaller : MonoInstaller<CriticalErrorSceneInstaller>
    {
        public override void InstallBindings()
        {
            ModestTree.Util.UiImporterInstaller.Install(Container);
            ModestTree.Util.UiImporterMguiInstaller.Install(Container);

            TalsalioLocalizationInstaller.Install(Container);

            PortalHelperInstaller.Install(Container);

            ModestTree.Dalrelor.MguiInstaller.InstallFromResource(Container, default(ModestTree.Dalrelor.MguiInstaller.InputType));

            // The FeedbackScreen is visible only to CriticalErrorRunner.
            Container.Bind<FeedbackScreen>().FromSubContainerResolve()
                .ByInstaller<FeedbackScreenInstaller>().WhenInjectedInto<CriticalErrorRunner>();

            Container.Bind<ModestTree.Dalrelor.MgCanvas>().FromComponentInNewPrefabResource(
                "Talsalio/StandardBlankCanvas").AsCached();

            // Binding the interfaces as well lets the container call the runner's Initialize and
            // Dispose.
            Container.BindInterfacesAndSelfTo<CriticalErrorRunner>().AsSingle();
        }

        public static void ApplyBindings(DiContainer container, string errorMessage,
            bool canReturnToFrontend, bool canReconnectToRoom, bool checkIfRoomAvailable)
        {
            var settings = new CriticalErrorRunner.Settings()
            {
                ErrorMessage = errorMessage,
                CanReturnToFrontend = canReturnToFrontend,
                CanReconnectToRoom = canReconnectToRoom,
                CheckIfRoomAvailable = checkIfRoomAvailable
            };

            // Restricting the instance to the runner keeps these Settings from satisfying any
            // other class's request for this type.
            container.BindInstance(settings).WhenInjectedInto<CriticalErrorRunner>();
        }
    }
}
