/*
 * Contract for setting up a player asynchronously from loaded model and publish data, exposing
 * load state, and cleaning up.
 */
using System.Threading.Tasks;
using ModestTree.Mellevo;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public interface IExplorerPlayerInitHander
    {
        IReadOnlyReactiveProperty<bool> IsLoaded { get; }

        Task InitPlayer(ModelLoadResult modelLoadResult, PublishData publishData);
        void CleanupPlayer();
    }
}
