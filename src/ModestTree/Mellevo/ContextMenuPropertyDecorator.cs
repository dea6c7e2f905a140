/*
 * Adds a right-click context menu to one property editor, as a decorator that is taken from and
 * returned to a pool. OnSpawned stores the property and subscribes to the editor root panel's
 * mouse clicks, and callers then register entries through AddItem. On a right click, DisplayMenu
 * works out which entries are visible and enabled, waits for the user's choice and runs the chosen
 * entry's action. OnDespawned drops the subscription and clears the property and entries so the
 * instance can be spawned again; Despawn hands it back to its pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class ContextMenuPropertyDecorator : IEditPropertyDecorator
    {
        readonly ContextMenuHandler _contextMenuHandler;
        readonly Pool _pool;

        EditProperty _property;
        /// <summary>
        /// Holds the click subscription made in OnSpawned. OnSpawned asserts it is empty, so
        /// spawning again without OnDespawned in between fails that assert.
        /// </summary>
        readonly DisposeGroup _subs = new DisposeGroup();

        readonly List<MenuItem> _menuItems = new List<MenuItem>();

        public ContextMenuPropertyDecorator(
            Pool pool, ContextMenuHandler contextMenuHandler)
        {
            _contextMenuHandler = contextMenuHandler;
            _pool = pool;
            SetDefaults();
        }

        void SetDefaults()
        {
            _property = null;
            _menuItems.Clear();
        }

        public EditProperty EditProperty
        {
            get { return _property; }
        }

        public void Initialize()
        {
        }

        public void OnSpawned(EditProperty property, PropertyEditor editor)
        {
            Assert.That(_subs.IsEmpty);
            _property = property;

            editor.RootPanel.MouseClickStream
                .Subscribe(OnMouseClick)
                .AddTo(_subs);
        }

        public void AddItem(string name, Action action, Func<MenuItemProperties> propertiesGetter = null)
        {
            // Names must be unique within one spawn; a second item with the same name fails the
            // assert.
            Assert.That(_menuItems.Where(x => x.Name == name).IsEmpty());
            _menuItems.Add(new MenuItem(name, action, propertiesGetter));
        }

        void OnMouseClick(MgMouseClickArgs args)
        {
            if (_property.Parent == null)
            {
                // Probably it's a collection item.
                // The parent might be deleted at any time
                return;
            }

            // Marking the click as used happens only when there is at least one registered item,
            // so right clicks with no items pass through.
            if (args.Button == Zenject.MouseButtons.Right && _menuItems.Any())
            {
                args.Use();
                DisplayMenu(args.Mouse.ScreenPosition);
            }
        }

        async void DisplayMenu(Vector2 screenPos)
        {
            // Each getter runs once per menu opening, so visibility and enabled state reflect the
            // moment of the click. The list lines up index for index with _menuItems.
            var properties = _menuItems.Select(
                x => x.PropertiesGetter == null ? MenuItemProperties.Default : x.PropertiesGetter()).ToList();

            // The indexed Where keeps the alignment with properties: for three items where only
            // the second is hidden, this keeps items 0 and 2.
            var menuItemsToDisplay = _menuItems.Where(
                (x, i) => properties[i].IsVisible).ToList();

            if (menuItemsToDisplay.Any())
            {
                // Filtering on the same IsVisible flag keeps enabledValues in the same order as
                // menuItemsToDisplay, so flag i belongs to name i.
                var enabledValues = properties.Where(
                    x => x.IsVisible).Select(x => x.IsEnabled).ToList();

                var index = await _contextMenuHandler.Show(
                    screenPos, menuItemsToDisplay.Select(x => x.Name).ToList(), enabledValues);

                // The returned index points into menuItemsToDisplay, not _menuItems. When Show
                // returns null, no action runs.
                if (index != null)
                {
                    menuItemsToDisplay[index.Value].Action();
                }
            }
        }

        public void OnDespawned()
        {
            _subs.Flush();
            // Clearing the items here means the next spawn starts with an empty menu.
            SetDefaults();
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public void Update()
        {
        }

        /// <summary>
        /// Both flags default to true. The shared Default instance is used for items registered
        /// without a getter.
        /// </summary>
        public class MenuItemProperties
        {
            public bool IsEnabled = true;
            public bool IsVisible = true;

            public static MenuItemProperties Default = new MenuItemProperties();
        }

        struct MenuItem
        {
            public string Name;
            public Action Action;
            public Func<MenuItemProperties> PropertiesGetter;

            public MenuItem(string name, Action action, Func<MenuItemProperties> propertiesGetter)
            {
                Name = name;
                Action = action;
                PropertiesGetter = propertiesGetter;
            }
        }

        public class Pool : EditPropertyDecoratorPool<ContextMenuPropertyDecorator>
        {
        }
    }
}
