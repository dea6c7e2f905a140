/*
 * Declares an object that writes and reads its own state through a TeakStateBuffer.
 */
namespace ModestTree.Teak.Engine
{
    public interface ITeakRestorable
    {
        void SaveState(TeakStateBuffer buffer);
        void RestoreState(TeakStateBuffer buffer);
    }
}
