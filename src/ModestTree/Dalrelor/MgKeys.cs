using System;
using UnityEngine.InputSystem;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The keys that Mgui key events carry; named as the input system's keys, None for anything
    /// that is not one of them.
    /// </summary>
    public enum MgKeys
    {
        None,
        Enter,
        NumpadEnter,
        Escape,
        Tab,
        LeftBracket,
        RightBracket,
        F,
        L,
        P,
        V,
        F11,
    }

    public static class MgKeysExtensions
    {
        public static MgKeys ToMgui(this Key source)
        {
            return Enum.TryParse(source.ToString(), out MgKeys key) ? key : MgKeys.None;
        }
    }
}
