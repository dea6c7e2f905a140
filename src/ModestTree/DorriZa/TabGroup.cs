/*
 * Owns the view for one tab group and turns a left click on its open-tab button into the
 * add-window menu. Initialize, which Zenject calls through [Inject], creates the view for the
 * group's type and hooks the button, and Dispose unhooks it. The menu runs as a coroutine on the
 * AsyncProcessor. A picked window is only announced through WindowAdded, and placing it is left to
 * listeners.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;

namespace ModestTree.DorriZa
{
    public class TabGroup : IDisposable
    {
        public event Action<IWindow> WindowAdded = (x) => { };

        readonly AsyncProcessor _asyncProcessor;
        readonly TabAddMenuHandler _menuHandler;
        readonly EventManager _eventManager;
        readonly TabGroupTypes _type;
        readonly TabGroupView.Factory _viewFactory;

        /// <summary>
        /// Null until Initialize runs, so View returns null before injection completes.
        /// </summary>
        TabGroupView _view;

        public TabGroup(
            TabGroupView.Factory viewFactory,
            TabGroupTypes type,
            EventManager eventManager,
            TabAddMenuHandler menuHandler,
            AsyncProcessor asyncProcessor)
        {
            _asyncProcessor = asyncProcessor;
            _menuHandler = menuHandler;
            _eventManager = eventManager;
            _type = type;
            _viewFactory = viewFactory;
        }

        public TabGroupView View
        {
            get
            {
                return _view;
            }
        }

        [Inject]
        public void Initialize()
        {
            _view = _viewFactory.Create(_type);
            _view.OpenTabButton.MouseClick += _eventManager.Add<MgMouseClickArgs>(OnOpenTabButtonClicked);
        }

        public void Dispose()
        {
            _view.OpenTabButton.MouseClick -= _eventManager.Remove<MgMouseClickArgs>(OnOpenTabButtonClicked);
            _eventManager.Dispose();
        }

        void OnOpenTabButtonClicked(MgMouseClickArgs args)
        {
            if (args.Button == MouseButtons.Left)
            {
                args.Use();
                _asyncProcessor.Process(DisplayMenu());
            }
        }

        IEnumerator DisplayMenu()
        {
            // The menu opens at the bottom-left corner of the button's flattened rect.
            var buttonRect = _view.OpenTabButton.CalculateFlatRectTransform();

            var newWindow = _menuHandler.Show(buttonRect.BottomLeft);
            // Yields Show's enumerator; once that has run through, Current holds its last value,
            // which is the created window or null if the menu closed without a pick.
            yield return newWindow;
            if (newWindow.Current != null)
            {
                WindowAdded(newWindow.Current);
            }
        }

        public class Factory : PlaceholderFactory<TabGroupTypes, TabGroup>
        {
        }
    }
}
