/*
 * Empty argument classes for the control down, press and up events; each adds only its marker
 * interface to the shared base.
 */
using ModestTree.Dalrelor.Internal;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgControlEventArgs : MgEventArgs
    {
    }

    public class MgControlDownArgs : MgControlEventArgs, IMgControlDownArgs
    {
    }

    public class MgControlPressArgs : MgControlEventArgs, IMgControlPressArgs
    {
    }

    public class MgControlUpArgs : MgControlEventArgs, IMgControlUpArgs
    {
    }
}
