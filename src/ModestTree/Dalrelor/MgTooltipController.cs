/*
 * Pushes the tooltip model into its view. Initialize samples the model's change stream on each
 * late tick, so the view is rebuilt at most once per late tick however many values change. The
 * subscription is disposed with this collector. UpdateView copies the text and alpha, then clamps
 * the background against the canvas's right and bottom edges.
 */
using System;
using UniRx;
using Zenject;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgTooltipController : DisposableCollectorBase, IInitializable
    {
        readonly TickableManager _tickManager;
        readonly MgTooltipView _view;
        readonly MgTooltipModel _model;

        public MgTooltipController(
            MgTooltipModel model,
            MgTooltipView view,
            TickableManager tickManager)
        {
            _tickManager = tickManager;
            _view = view;
            _model = model;
        }

        public void Initialize()
        {
            _model.ChangedStream.Sample(_tickManager.LateTickStream).Subscribe(_ => UpdateView()).AddTo(this);
        }

        public void UpdateView()
        {
            _view.Text.text = _model.Text;
            _view.CanvasGroup.alpha = _model.Alpha;

            float canvasWidth = _view.Canvas.RectTransform.rect.width;
            float bgWidth = _view.Background.RectTransform.rect.width;

            Vector2 backgroundPos = _model.ScreenPosition;

            // Example: canvas 800 wide, background 200 wide and mouse x 700 give x 600.
            if (_model.ScreenPosition.x + bgWidth > canvasWidth)
            {
                backgroundPos.x = canvasWidth - bgWidth;
            }

            float bgHeight = _view.Background.RectTransform.rect.height;

            // Example: y 50 with height 80 would reach -30, so y becomes 80. The left and top
            // edges are not clamped.
            if (_model.ScreenPosition.y - bgHeight < 0)
            {
                backgroundPos.y = bgHeight;
            }

            _view.Background.RectTransform.anchoredPosition = backgroundPos;
        }
    }
}
