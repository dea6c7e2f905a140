/*
 * Lets the app veto a quit request and finish it in an orderly way. When Unity asks whether to
 * quit, the handler returns false unless ActualQuit has already set the flag, and it fires
 * ApplicationWantsToQuitSignal so listeners can decide. ActualQuit and the Quitting hook share the
 * kernel field: whichever runs first tears the kernel down and nulls it, so the teardown runs at
 * most once.
 */
using ModestTree.Common;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ApplicationQuitOverrideHandler : MonoBehaviour
    {
        SignalBus _signalBus;
        ProjectKernel _projectKernel;
        IApplicationQuitHandler _applicationQuitHandler;
        /// <summary>
        /// Stays false until ActualQuit runs; it is the value handed back to Unity's wantsToQuit,
        /// and false cancels the quit.
        /// </summary>
        bool _actuallyQuitting;

        [Inject]
        public void Init(
            SignalBus signalBus, ProjectKernel projectKernel, IApplicationQuitHandler applicationQuitHandler)
        {
            _signalBus = signalBus;
            _projectKernel = projectKernel;
            _applicationQuitHandler = applicationQuitHandler;
        }

        void Awake()
        {
            // Unity events are static, so the handlers are added here and removed in OnDestroy to
            // keep a destroyed component from being called.
            Application.wantsToQuit += WantsToQuit;
            Application.quitting += Quitting;
        }

        void OnDestroy()
        {
            Application.wantsToQuit -= WantsToQuit;
            Application.quitting -= Quitting;
        }

        bool WantsToQuit()
        {
            if (_actuallyQuitting)
            {
                return _actuallyQuitting;
            }

            // If a listener calls ActualQuit during this synchronous Fire, the flag is already
            // true at the next line and the quit goes ahead at once.
            _signalBus.Fire(new ApplicationWantsToQuitSignal());

            return _actuallyQuitting;
        }

        void Quitting()
        {
            _projectKernel?.DestroyEverythingInOrder();
            _projectKernel = null;
        }

        public void ActualQuit()
        {
            _actuallyQuitting = true;
            // Runs before the quit handler so the kernel is torn down while the app still runs;
            // nulling it stops the Quitting hook from running it a second time.
            _projectKernel?.DestroyEverythingInOrder();
            _projectKernel = null;
            _applicationQuitHandler.ApplicationQuit();
        }
    }
}
