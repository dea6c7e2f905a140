/*
 * Creates tab groups and keeps track of them until they are freed, raising an event on each
 * creation and each removal. Alloc builds a group through the factory, adds it to the list and
 * announces it. Either Free overload removes the group, announces the removal and then disposes
 * it. Dispose asserts that every allocated group has been freed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using Zenject;

namespace ModestTree.DorriZa
{
    public class TabGroupRegistry : IDisposable
    {
        public event Action<TabGroup> TabGroupAdded = delegate {};
        public event Action<TabGroup> TabGroupRemoved = delegate {};

        readonly List<TabGroup> _allTabGroups = new List<TabGroup>();
        readonly TabGroup.Factory _tabGroupFactory;

        public TabGroupRegistry(TabGroup.Factory tabGroupFactory)
        {
            _tabGroupFactory = tabGroupFactory;
        }

        public IEnumerable<TabGroup> AllTabGroups
        {
            get { return _allTabGroups; }
        }

        public void Dispose()
        {
            // When the registry is disposed, any TabGroup still in the list is treated as leaked.
            Assert.That(_allTabGroups.Count == 0, "Tab group was not returned to MwTabGroupRegistry");
        }

        public TabGroup Alloc(TabGroupTypes type)
        {
            var tabGroup = _tabGroupFactory.Create(type);

            _allTabGroups.Add(tabGroup);
            TabGroupAdded(tabGroup);
            return tabGroup;
        }

        /// <summary>
        /// Single throws if no tracked group has this view, or if more than one does.
        /// </summary>
        public void Free(TabGroupView view)
        {
            var res = _allTabGroups
                .Where(x => x.View == view)
                .Single();

            Free(res);
        }

        public void Free(TabGroup tab)
        {
            // The group is removed and the removal is announced before Dispose, so handlers still
            // see a live group. RemoveWithConfirm is used so a group that was never allocated here
            // is not dropped silently.
            _allTabGroups.RemoveWithConfirm(tab);
            TabGroupRemoved(tab);
            tab.Dispose();
        }
    }
}
