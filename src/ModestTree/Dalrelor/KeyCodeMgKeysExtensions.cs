using System;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The engine's key codes as the keys Mgui key events carry: the same name, Return and
    /// KeypadEnter under the input system's names, None for any key MgKeys has not.
    /// </summary>
    public static class KeyCodeMgKeysExtensions
    {
        public static MgKeys ToMgKeys(this KeyCode source)
        {
            switch (source)
            {
                case KeyCode.Return:
                    return MgKeys.Enter;
                case KeyCode.KeypadEnter:
                    return MgKeys.NumpadEnter;
            }

            return Enum.TryParse(source.ToString(), out MgKeys key) ? key : MgKeys.None;
        }
    }
}
