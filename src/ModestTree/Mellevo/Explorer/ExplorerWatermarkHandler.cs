/*
 * Places a full-screen watermark view on the given canvas on request, and destroys it along with
 * the canvas on disposal. ShowWatermark builds the view through the UI factory under the canvas,
 * stretches its root to fill the canvas and sets the canvas sorting order. Dispose destroys the
 * view's root object and then the canvas's GameObject.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerWatermarkHandler : DisposableCollectorBase
    {
        private readonly IUiFactory _uiFactory;
        private MgCanvas _canvas;
        private View _view;

        private class View
        {
            [UiTagRoot]
            public MgMonoControl Root { get; private set; }
            public MgImage WaterMark { get; private set; }
        }

        public ExplorerWatermarkHandler(IUiFactory uiFactory, MgCanvas canvas)
        {
            _uiFactory = uiFactory;
            _canvas = canvas;
        }

        public void ShowWatermark()
        {
            _view = _uiFactory.Create(_canvas.RectTransform).CreateView<View>();
            _view.Root.RectTransform.FillToParent();
            _canvas.SetSortingOrder(32765);
        }

        public override void Dispose()
        {
            // Base disposal runs first. The null checks let disposal run when ShowWatermark was
            // never called, in which case only the canvas is destroyed.
            base.Dispose();
            if (_view != null && _view.Root != null)
            {
                Object.Destroy(_view.Root.gameObject);
            }

            if (_canvas != null)
            {
                Object.Destroy(_canvas.gameObject);
            }
        }
    }
}
