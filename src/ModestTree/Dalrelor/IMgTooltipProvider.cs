/*
 * Anything that supplies a tooltip string through a single read-only property.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public interface IMgTooltipProvider
    {
        string Tooltip { get; }
    }
}
