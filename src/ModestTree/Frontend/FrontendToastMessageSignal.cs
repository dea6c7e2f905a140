/*
 * Immutable toast request sent over the SignalBus, holding a title, body, toast type, optional
 * duration and optional callback; Clear carries null texts and type None.
 */
using ModestTree.DorriZa;
using System;

namespace ModestTree.Frontend
{
    public class FrontendToastMessageSignal
    {
        public static readonly FrontendToastMessageSignal Clear = new FrontendToastMessageSignal(null, null, ToastHandler.Types.None);
        public string Title { get; }
        public string Message { get; }
        public ToastHandler.Types Type { get; }
        public float? Duration { get; }
        public Action OnDismissed { get; }

        /// <summary>
        /// Defaults give an Info toast with no duration and no callback.
        /// </summary>
        public FrontendToastMessageSignal(string header, string body, ToastHandler.Types toastType = ToastHandler.Types.Info, float? MessageTimeout = null, Action onDisplayCompleted = null)
        {
            Title = header;
            Message = body;
            Type = toastType;
            Duration = MessageTimeout;
            OnDismissed = onDisplayCompleted;
        }
    }
}
