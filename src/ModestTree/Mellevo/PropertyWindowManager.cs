/*
 * Forwards Zenject's Tick and LateTick to every registered property tab, in the order the tabs
 * were added. Tabs join with Add and leave with Remove.
 */
using System.Collections.Generic;
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    public class PropertyWindowManager : ITickable, ILateTickable
    {
        /// <summary>
        /// Add does not check for duplicates, so a tab added twice is ticked twice.
        /// </summary>
        readonly List<PropertyTabFacade> _windows = new List<PropertyTabFacade>();

        public void Tick()
        {
            for (int i = 0; i < _windows.Count; i++)
            {
                _windows[i].Tick();
            }
        }

        public void LateTick()
        {
            for (int i = 0; i < _windows.Count; i++)
            {
                _windows[i].LateTick();
            }
        }

        public void Remove(PropertyTabFacade window)
        {
            _windows.RemoveWithConfirm(window);
        }

        public void Add(PropertyTabFacade window)
        {
            _windows.Add(window);
        }
    }
}
