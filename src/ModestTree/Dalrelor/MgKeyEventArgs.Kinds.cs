namespace ModestTree.Dalrelor
{
    // The key event arguments of each kind, as the control event sets carry them.
    public class MgKeyDownEventArgs : MgKeyEventArgs, IMgKeyDownArgs
    {
    }

    public class MgKeyUpEventArgs : MgKeyEventArgs, IMgKeyUpArgs
    {
    }

    public class MgKeyPressEventArgs : MgKeyEventArgs, IMgKeyPressArgs
    {
    }
}
