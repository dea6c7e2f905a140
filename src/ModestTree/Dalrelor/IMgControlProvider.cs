/*
 * Exposes a single read-only IMgControl from the implementing object.
 */
namespace ModestTree.Dalrelor
{
    public interface IMgControlProvider
    {
        IMgControl Control
        {
            get;
        }
    }
}
