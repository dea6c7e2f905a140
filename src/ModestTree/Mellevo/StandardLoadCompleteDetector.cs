using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Ends loading the first time the async processor reports NoBlock, and at most once per
    /// instance.
    /// </summary>
    public class StandardLoadCompleteDetector : ITickable
    {
        readonly AsyncProcessor _asyncProcessor;
        readonly BasicSceneLoader _sceneLoader;

        /// <summary>
        /// Guards CompleteLoading from being called again on later ticks that still see NoBlock.
        /// </summary>
        bool _hasDetected;

        public StandardLoadCompleteDetector(
            BasicSceneLoader sceneLoader, AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
            _sceneLoader = sceneLoader;
        }

        public void Tick()
        {
            // This should rarely, if ever, trigger but could be useful just
            // as a bit of a safety net
            if (!_hasDetected
                && _asyncProcessor.BlockMode.Value == AsyncBlockModes.NoBlock)
            {
                _hasDetected = true;
                _sceneLoader.CompleteLoading();
            }
        }
    }
}
