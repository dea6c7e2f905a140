using UnityEngine;

namespace ModestTree.Dalrelor
{
    // NOTE: Probably not necessary in many cases because there is not always a clear indicator for
    // which control should handle an input.
    // May be useful as a safety net while trying to debug
    public interface IMgEventUsage
    {
        bool IsUsed
        {
            get;
        }

        GameObject UsedBy
        {
            get;
        }

        /// <summary>
        /// After Use, IsUsed reads true and UsedBy holds the object that claimed the event.
        /// </summary>
        void Use();
    }
}
