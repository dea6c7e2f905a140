/*
 * Intercepts application quit requests. Until ActualQuit has run, each request is refused and an
 * ApplicationQuitSignal is fired instead, so listeners can choose to call ActualQuit. ActualQuit
 * sets the flag, tears down the project kernel in order and asks Unity to quit again. The
 * wantsToQuit hook then lets that second request through.
 */
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class ApplicationQuitOverrideHandler : MonoBehaviour
    {
        [Inject]
        SignalBus _signalBus = null;

        [Inject]
        ProjectKernel _projectKernel = null;

        /// <summary>
        /// Becomes true only in ActualQuit and is never reset.
        /// </summary>
        bool _actuallyQuitting;

        void Awake()
        {
            Application.wantsToQuit += WantsToQuit;
            Application.quitting += Quitting;
        }

        void OnDestroy()
        {
            // Detaches from the static Application events so a destroyed handler is not called
            // back.
            Application.wantsToQuit -= WantsToQuit;
            Application.quitting -= Quitting;
        }

        /// <summary>
        /// Each quit request before ActualQuit fires the signal. Quit is refused until ActualQuit has set the flag.
        /// </summary>
        bool WantsToQuit()
        {
            if (_actuallyQuitting)
            {
                return true;
            }

            // If a listener calls ActualQuit while the signal is handled, the flag is already true
            // when it is read below, and the quit goes ahead.
            _signalBus.Fire(new ApplicationQuitSignal());
            return _actuallyQuitting;
        }

        void Quitting()
        {
            // Kernel teardown runs at most once: whichever of Quitting or ActualQuit runs first
            // clears the reference, and the null check skips it afterwards.
            _projectKernel?.DestroyEverythingInOrder();
            _projectKernel = null;
        }

        public void ActualQuit()
        {
            _actuallyQuitting = true;

            _projectKernel?.DestroyEverythingInOrder();
            _projectKernel = null;

            UnityEngine.Application.Quit();
        }
    }
}
