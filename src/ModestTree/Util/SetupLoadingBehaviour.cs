/*
 * Loading-display choices during setup; NoChange is zero and the default.
 */
using UnityEngine;
using UnityEngine.Events;

namespace ModestTree.Util
{
    public enum SetupLoadingBehaviour
    {
        NoChange,
        Show,
        Hide,
        ShowDuringSetup
    }
}
