using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The raycasters that are enabled now; each adds itself when enabled and goes when disabled.
    /// </summary>
    public static class MgRaycasterManager
    {
        static readonly List<MgBaseRaycaster> _raycasters = new List<MgBaseRaycaster>();

        public static void Add(MgBaseRaycaster raycaster)
        {
            if (!_raycasters.Contains(raycaster))
                _raycasters.Add(raycaster);
        }

        public static void Remove(MgBaseRaycaster raycaster)
        {
            _raycasters.Remove(raycaster);
        }
    }
}
