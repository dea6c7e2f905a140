/*
 * Packs the critical error parameters into a CriticalErrorRunner.Settings instance and binds it
 * into the given container.
 */
using ModestTree.Common;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CriticalErrorSceneBinder : ICriticalSceneBinder
    {
        public void ApplyBindings(
            DiContainer container,
            string errorMessage,
            bool canReturnToFrontend,
            bool canReconnectToRoom,
            bool checkIfRoomAvailable)
        {
            var settings = new CriticalErrorRunner.Settings()
            {
                ErrorMessage = errorMessage,
                CanReturnToFrontend = canReturnToFrontend,
                CanReconnectToRoom = canReconnectToRoom,
                CheckIfRoomAvailable = checkIfRoomAvailable,
            };

            // WhenInjectedInto restricts this binding, so only CriticalErrorRunner receives these
            // settings.
            container.BindInstance(settings).WhenInjectedInto<CriticalErrorRunner>();
        }
    }
}
