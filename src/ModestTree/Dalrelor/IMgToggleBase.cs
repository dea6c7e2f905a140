/*
 * The minimal on/off contract; IMgToggleGroup works with toggles only through this type.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;


using ModestTree;

using Assert = ModestTree.Assert;

namespace ModestTree.Dalrelor
{
    public interface IMgToggleBase
    {
        bool IsOn { get; set; }
    }
}
