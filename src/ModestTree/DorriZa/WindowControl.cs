/*
 * Wraps an existing RectTransform as a window with a given title, and that transform serves as the
 * main panel. Disposing destroys its GameObject before the base releases registered disposables
 * and raises Disposed.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class WindowControl : WindowBase
    {
        readonly string _title;
        readonly RectTransform _content;

        public WindowControl(RectTransform content, string title)
        {
            _content = content;
            _title = title;
        }

        public override string Title
        {
            get { return _title; }
        }

        public override RectTransform MainPanel
        {
            get { return _content; }
        }

        public override void Dispose()
        {
            Object.Destroy(_content.gameObject);
            base.Dispose();
        }

        public class Factory : PlaceholderFactory<RectTransform, string, WindowControl>
        {
        }
    }
}
