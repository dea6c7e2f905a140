using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Keeps at most one of its toggles on: turning one on turns the others off. Unless
    /// AllowSwitchOff is set, one of them stays on once any was.
    /// </summary>
    [AddComponentMenu("MGUI/Toggle Group", 32)]
    public class MgToggleGroup : UIBehaviour, IMgToggleGroup
    {
        readonly List<IMgToggleBase> _toggles = new List<IMgToggleBase>();

        [SerializeField]
        bool _allowSwitchOff;

        public bool AllowSwitchOff
        {
            get => _allowSwitchOff;
            set => _allowSwitchOff = value;
        }

        public bool AnyTogglesOn()
        {
            return _toggles.Exists(x => x.IsOn);
        }

        public void NotifyToggleOn(IMgToggleBase toggle)
        {
            foreach (var other in _toggles)
            {
                if (other != toggle)
                    other.IsOn = false;
            }
        }

        public void RegisterToggle(IMgToggleBase toggle)
        {
            if (!_toggles.Contains(toggle))
                _toggles.Add(toggle);
        }

        public void UnregisterToggle(IMgToggleBase toggle)
        {
            _toggles.Remove(toggle);
        }

        /// <summary>
        /// Leaves exactly one toggle on when switching all off is not allowed.
        /// </summary>
        public void EnsureValidState()
        {
            var on = _toggles.FindAll(x => x.IsOn);
            if (!_allowSwitchOff && on.Count == 0 && _toggles.Count > 0)
                _toggles[0].IsOn = true;
            for (int i = 1; i < on.Count; i++)
                on[i].IsOn = false;
        }
    }
}
