/*
 * Contract to toggle selection highlighting, with reinitialize and cleanup calls.
 */
namespace ModestTree.Mellevo.Explorer
{
    public interface IHighlightManager
    {
        bool IsSelectionHighlightEnabled { get; set; }

        void Reinitialize();
        void Cleanup();
    }
}
