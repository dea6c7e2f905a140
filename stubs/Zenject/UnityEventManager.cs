// Replacement of the DI container the program was written for: UnityEventManager, a
// MonoBehaviour that passes the engine's application messages (focus, pause, quit, GUI) on as
// C# events and a stream.
using System;
using UniRx;
using UnityEngine;

namespace Zenject
{
    public class UnityEventManager : MonoBehaviour
    {
        readonly Subject<Unit> _onGuiStream = new Subject<Unit>();

        public event Action ApplicationGainedFocus;
        public event Action ApplicationLostFocus;
        public event Action<bool> ApplicationFocusChanged;
        public event Action<bool> ApplicationPaused;
        public event Action<Event> Gui;

        public bool IsQuitting { get; private set; }

        public IObservableRx<Unit> OnGuiStream
        {
            get { return _onGuiStream; }
        }

        void OnApplicationFocus(bool focused)
        {
            if (focused)
            {
                ApplicationGainedFocus?.Invoke();
            }
            else
            {
                ApplicationLostFocus?.Invoke();
            }
            ApplicationFocusChanged?.Invoke(focused);
        }

        void OnApplicationPause(bool paused)
        {
            ApplicationPaused?.Invoke(paused);
        }

        void OnApplicationQuit()
        {
            IsQuitting = true;
        }

        void OnGUI()
        {
            Gui?.Invoke(Event.current);
            _onGuiStream.OnNext(Unit.Default);
        }
    }
}
