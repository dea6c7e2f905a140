/*
 * Key event arguments that add the key code of the event.
 */
namespace ModestTree.Dalrelor
{
    public interface IMgKeyEventArgs : IMgEventArgs
    {
        MgKeys KeyCode
        {
            get;
        }
    }
}
