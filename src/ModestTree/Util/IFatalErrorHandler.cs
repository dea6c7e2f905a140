using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// Told of every fatal error that is logged, e.g. to show an error popup.
    /// </summary>
    public interface IFatalErrorHandler
    {
        void OnFatalError(string message, MtStackTrace stackTrace);
    }

    /// <summary>
    /// Keeps the handlers that Log tells of fatal errors.
    /// </summary>
    public static class FatalErrorHandlerManager
    {
        static readonly List<IFatalErrorHandler> _handlers = new List<IFatalErrorHandler>();

        public static void AddHandler(IFatalErrorHandler handler)
        {
            lock (_handlers)
            {
                _handlers.Add(handler);
            }
        }

        public static void RemoveHandler(IFatalErrorHandler handler)
        {
            lock (_handlers)
            {
                _handlers.Remove(handler);
            }
        }

        public static void OnFatalError(string message, MtStackTrace stackTrace)
        {
            IFatalErrorHandler[] handlers;

            lock (_handlers)
            {
                handlers = _handlers.ToArray();
            }

            foreach (var handler in handlers)
            {
                handler.OnFatalError(message, stackTrace);
            }
        }
    }
}
