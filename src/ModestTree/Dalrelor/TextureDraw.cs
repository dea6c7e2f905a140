/*
 * Declares the streams a drawing source exposes, namely stroke start, points, end, options, clear,
 * undo and redo, along with its target image, plus a drawing mode enum.
 */
using UnityEngine;
using UniRx;
using Zenject;

namespace ModestTree.Dalrelor
{
    public interface ITextureDrawingProvider : System.IDisposable
    {
        IObservableRx<Vector2> PointsStream { get; }
        IObservableRx<Vector2> StartDrawingStream { get; }
        IObservableRx<Unit> EndDrawingStream { get; }
        IObservableRx<TextureDrawOptions> OptionsStream { get; }
        IObservableRx<Unit> ClearAllStream { get;  }
        IObservableRx<Unit> UndoStream { get; }
        IObservableRx<Unit> RedoStream { get; }
        IMgRawImage ImageLayer { get; }
    }

    public enum TextureDrawMode
    {
        Points,
        Shape
    }
}
