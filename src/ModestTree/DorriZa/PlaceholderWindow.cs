/*
 * A simple cloneable window whose panel is built from a content UI factory, named after the given
 * title and tinted with the given color. Initialize builds the UI once after construction. Clone
 * goes back through the window's own factory with the same title and color, so each clone gets its
 * own separate UI. Dispose destroys the panel's GameObject.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    /// <summary>
    /// Mostly used for testing
    /// </summary>
    public class PlaceholderWindow : WindowBase
    {
        readonly Factory _selfFactory;
        readonly Color _color;
        readonly string _title;
        readonly IUiFactory _contentUiFactory;

        MgMonoControl _mainPanel;

        public PlaceholderWindow(
            IUiFactory contentUiFactory, string title, Color color, Factory selfFactory)
        {
            _selfFactory = selfFactory;
            _color = color;
            _title = title;
            _contentUiFactory = contentUiFactory;
        }

        public Color Color
        {
            get { return _color; }
        }

        public override bool IsCloneable
        {
            get
            {
                return true;
            }
        }

        public override RectTransform MainPanel
        {
            get { return _mainPanel.RectTransform; }
        }

        /// <summary>
        /// Every instance reports the same Id, whatever its title.
        /// </summary>
        public override string Id
        {
            get { return "Placeholder"; }
        }

        public override string Title
        {
            get { return _title; }
        }

        [Inject]
        public void Initialize()
        {
            // The content must contain an MgImage named background and an MgMonoControl on its
            // root. MainPanel and TryGetFocusControl both depend on that control being present.
            var registry = _contentUiFactory.Create(null);
            registry.Root.name = _title;
            registry.Get<MgImage>("background").color = _color;
            _mainPanel = registry.Root.GetComponent<MgMonoControl>();
        }

        public override IWindow Clone()
        {
            // Going through the injected factory means the clone's Initialize also runs, so it
            // gets a separate UI with the same title and color.
            return _selfFactory.Create(_title, _color);
        }

        public override void Dispose()
        {
            Object.Destroy(_mainPanel.gameObject);
        }

        public class Factory : PlaceholderFactory<string, Color, PlaceholderWindow>
        {
        }
    }
}
