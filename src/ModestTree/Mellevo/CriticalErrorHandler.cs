/*
 * Merges explicit error reports and low-memory warnings into one stream of critical error
 * messages. Callers push text through TriggerCriticalError, and each low-memory warning is turned
 * into a fixed abort message. Initialize must run for the low-memory subscription to exist, and
 * that subscription is tied to this object's disposal.
 */
using ModestTree;
using ModestTree.Common;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CriticalErrorHandler : DisposableCollectorBase, IInitializable
    {
        const string _memoryError = "Low Memory warning: Approaching allowed memory limit of device, aborting loading.";

        readonly LoadingSceneLoader _loadingSceneLoader;
        readonly LowMemoryHandler _lowMemoryHandler;
        readonly ICriticalSceneBinder _criticalSceneBinder;
        /// <summary>
        /// Callers see this subject only as an observable, so outside code can push messages only
        /// through TriggerCriticalError.
        /// </summary>
        readonly Subject<string> _criticalErrorTriggeredStream = new Subject<string>();

        public IObservableRx<string> CriticalErrorTriggeredStream
        {
            get { return _criticalErrorTriggeredStream; }
        }

        public CriticalErrorHandler(
            LoadingSceneLoader loadingSceneLoader,
            LowMemoryHandler lowMemoryHandler,
            ICriticalSceneBinder criticalSceneBinder)
        {
            _loadingSceneLoader = loadingSceneLoader;
            _lowMemoryHandler = lowMemoryHandler;
            _criticalSceneBinder = criticalSceneBinder;
        }

        public void Initialize()
        {
            // The warning payload is ignored. AddTo(this) ends the subscription when the handler
            // is disposed.
            _lowMemoryHandler.LowMemoryWarningTriggeredStream
                .Subscribe(_ => OnLowMemoryWarningTriggeredStream())
                .AddTo(this);
        }

        public void TriggerCriticalError(string error)
        {
            _criticalErrorTriggeredStream.OnNext(error);
        }

        private void OnLowMemoryWarningTriggeredStream()
        {
            _criticalErrorTriggeredStream.OnNext(_memoryError);
        }
    }
}
