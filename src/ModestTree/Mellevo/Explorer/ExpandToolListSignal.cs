/*
 * Two signal classes each carry one expand-or-collapse flag, set in the constructor and defaulting
 * to expanded when no argument is passed.
 */
using UnityEngine;
using Zenject;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    public class ExpandToolListSignal
    {
        public ExpandToolListSignal(bool expand = true)
        {
            IsExpanded = expand;
        }

        /// <summary>
        /// Only the constructor assigns this, so the flag stays fixed once the signal exists.
        /// </summary>
        public bool IsExpanded { get; private set; }
    }

    public class ExpandStateListSignal
    {
        public ExpandStateListSignal(bool expand = true)
        {
            IsExpanded = expand;
        }

        public bool IsExpanded { get; private set; }
    }
}
