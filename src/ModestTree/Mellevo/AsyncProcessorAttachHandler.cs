/*
 * Adds the AsyncProcessor bound with Id "Internal" to the TickableManager on Initialize and
 * removes it on Dispose, so the manager ticks that processor only between those two calls.
 */
using System;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class AsyncProcessorAttachHandler : IInitializable, IDisposable
    {
        TickableManager _tickableManager;
        AsyncProcessor _asyncProcessor;

        public AsyncProcessorAttachHandler(
            TickableManager tickableManager,
            [Inject(Id = "Internal")]AsyncProcessor asyncProcessor)
        {
            _tickableManager = tickableManager;
            _asyncProcessor = asyncProcessor;
        }

        public void Initialize()
        {
            _tickableManager.Add(_asyncProcessor);
        }

        public void Dispose()
        {
             _tickableManager.Remove(_asyncProcessor);
        }
    }
}
