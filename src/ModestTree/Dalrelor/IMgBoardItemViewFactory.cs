/*
 * Spawns and despawns board item views and reports their width and height.
 */
namespace ModestTree.Dalrelor
{
    public interface IMgBoardItemViewFactory
    {
        IMgBoardItemView SpawnItemView();

        void DespawnItemView(IMgBoardItemView view);

        float GetItemViewWidth();

        float GetItemViewHeight();
    }
}
