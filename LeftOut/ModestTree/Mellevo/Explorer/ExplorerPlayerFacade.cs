/*
 * Passes player start-up, clean-up and load state straight through to the injected init handler
 * and adds no logic of its own.
 */
using System.Threading.Tasks;
using ModestTree.Mellevo;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFacade : Kernel
    {
        private readonly IExplorerPlayerInitHander _explorerPlayerInitHandler;

        public ExplorerPlayerFacade(
            IExplorerPlayerInitHander explorerPlayerInitHandler)
        {
            _explorerPlayerInitHandler = explorerPlayerInitHandler;
        }

        public IReadOnlyReactiveProperty<bool> IsLoaded => _explorerPlayerInitHandler.IsLoaded;
        /// <summary>
        /// Zenject placeholder factory, so callers create facades through the container, which
        /// injects the handler.
        /// </summary>
        public class Factory : PlaceholderFactory<ExplorerPlayerFacade> { }

        /// <summary>
        /// Returns the handler's task unchanged, so awaiting it waits on the handler's own
        /// initialization.
        /// </summary>
        public Task InitPlayer(ModelLoadResult modelLoadResult, PublishData publishData)
        {
            return _explorerPlayerInitHandler.InitPlayer(modelLoadResult, publishData);
        }

        public void CleanupPlayer()
        {
            _explorerPlayerInitHandler.CleanupPlayer();
        }
    }
}
