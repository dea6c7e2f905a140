using System;
using UniRx;
using ModestTree;
using UnityEngine.SceneManagement;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Sends the app to CriticalErrorScene for explicit errors and for low memory warnings,
    /// signalling listeners first.
    /// </summary>
    public class CriticalErrorHandler : DisposableCollectorBase, IInitializable
    {
        private const string _memoryError = "Low Memory warning: Approaching allowed memory limit of device, aborting " +
                                            "loading.";

        private readonly LoadingSceneLoader _loadingSceneLoader;
        private readonly LowMemoryHandler _lowMemoryHandler;

        private Subject<Unit> _criticalErrorTriggeredStream = new Subject<Unit>();

        public IObservableRx<Unit> CriticalErrorTriggeredStream
        {
            get { return _criticalErrorTriggeredStream; }
        }

        public CriticalErrorHandler(LoadingSceneLoader loadingSceneLoader, LowMemoryHandler lowMemoryHandler)
        {
            _loadingSceneLoader = loadingSceneLoader;
            _lowMemoryHandler = lowMemoryHandler;
        }

        public void Initialize()
        {
            // AddTo(this) ties the subscription to this object's disposal.
            _lowMemoryHandler.LowMemoryWarningTriggeredStream.Subscribe(
                _ => OnLowMemoryWarningTriggeredStream()).AddTo(this);
        }

        public void TriggerCriticalError(String error)
        {
            // Stop this scene from loading content, it has quit due to a critical error
            _criticalErrorTriggeredStream.OnNext(Unit.Default);

            // The callback adds bindings to the new scene's container before it installs, so
            // CriticalErrorRunner can resolve its Settings.
            _loadingSceneLoader.LoadScene("CriticalErrorScene", 
            	(container) =>    // Add the error to be displayed to the scene before its loaded 
                {
                    AddErrorBindings(error, container);
                });
        }

        private void OnLowMemoryWarningTriggeredStream()
        {
            // Stop this scene from loading content, it has quit due to a critical error
            _criticalErrorTriggeredStream.OnNext(Unit.Default);

            _loadingSceneLoader.LoadScene("CriticalErrorScene",
            	(container) =>    // Add the error to be displayed to the scene before its loaded 
                {
                    AddErrorBindings(_memoryError, container);
                });
        }

		private void AddErrorBindings(string error, DiContainer container)
		{
            // Only returning to the frontend is offered; reconnecting and checking the room are
            // both turned off.
            CriticalErrorSceneInstaller.ApplyBindings(container, error, true, false, false);
		}
    }
}
