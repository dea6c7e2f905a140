/*
 * Argument classes for focus gained, lost and update events; they carry no data and differ only in
 * the interface each implements.
 */
using ModestTree.Dalrelor.Internal;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public abstract class MgFocusEventArgs : MgEventArgs, IMgFocusEventArgs
    {
    }

    public class MgFocusGainedArgs : MgFocusEventArgs, IMgFocusGainedArgs
    {
    }

    public class MgFocusLostArgs : MgFocusEventArgs, IMgFocusLostArgs
    {
    }

    public class MgFocusUpdateArgs : MgFocusEventArgs, IMgFocusUpdateArgs
    {
    }
}
