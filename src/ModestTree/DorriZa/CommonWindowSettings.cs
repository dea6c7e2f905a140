/*
 * Holds a serializable drag-select time setting, defaulting to 0.35.
 */
using System;

namespace ModestTree.DorriZa
{
    [Serializable]
    public class CommonWindowSettings
    {
        public float DragSelectTime = 0.35f;
    }
}
