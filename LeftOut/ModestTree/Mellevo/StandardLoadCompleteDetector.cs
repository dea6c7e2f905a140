/*
 * Decides by default when loading is finished. Each tick it checks the AsyncProcessor's block
 * mode, and the first time nothing blocks it tells BasicSceneLoader to complete loading.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class StandardLoadCompleteDetector : ITickable
    {
        readonly AsyncProcessor _asyncProcessor;
        readonly BasicSceneLoader _sceneLoader;

        /// <summary>
        /// Ensures CompleteLoading is called only once.
        /// </summary>
        bool _hasDetected;

        public StandardLoadCompleteDetector(
            BasicSceneLoader sceneLoader,
            AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
            _sceneLoader = sceneLoader;
        }

        public void Tick()
        {
            if (!_hasDetected && _asyncProcessor.BlockMode.Value == AsyncBlockModes.NoBlock)
            {
                _hasDetected = true;
                _sceneLoader.CompleteLoading();
            }
        }
    }
}
