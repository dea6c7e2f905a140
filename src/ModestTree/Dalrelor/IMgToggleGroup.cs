/*
 * A group of toggles registered through IMgToggleBase. It has a rule for whether all toggles may
 * be switched off, a call that notifies it when a toggle turns on, and a call that restores a
 * valid state.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zenject;


using ModestTree;
using ModestTree.Util;

using Assert = ModestTree.Assert;

namespace ModestTree.Dalrelor
{
    public interface IMgToggleGroup
    {
        bool AllowSwitchOff { get; set; }

        bool AnyTogglesOn();
        void NotifyToggleOn(IMgToggleBase toggle);

        void RegisterToggle(IMgToggleBase toggle);
        void UnregisterToggle(IMgToggleBase toggle);

        void EnsureValidState();
    }
}
