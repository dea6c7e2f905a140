/*
 * Input-blocking choices for async work; NoBlock aliases None at zero.
 */
using UnityEngine;
using UnityEngine.Events;

namespace ModestTree.Util
{
    public enum AsyncBlockModes
    {
        None,
        NoBlock = None,
        BlockInput,
        BlockInputAndDisplayOverlay
    }
}
