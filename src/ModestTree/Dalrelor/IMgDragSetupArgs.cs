/*
 * Setup-stage drag arguments whose DragImmediately flag handlers can read and set.
 */
namespace ModestTree.Dalrelor
{
    public interface IMgDragSetupArgs : IMgDragEventArgs, IMgEventUsage
    {
        bool DragImmediately
        {
            get;
            set;
        }
    }
}
