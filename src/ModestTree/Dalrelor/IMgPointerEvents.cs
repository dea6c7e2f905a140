/*
 * Exposes pointer enter, exit, down, up, click and double-click as UniRx observable streams that
 * callers subscribe to.
 */
using UnityEngine.EventSystems;


namespace ModestTree.Dalrelor
{
    public interface IMgPointerEvents
    {
        UniRx.IObservableRx<IMgPointerEnterArgs> PointerEnter { get; }
        UniRx.IObservableRx<IMgPointerExitArgs> PointerExit { get; }

        UniRx.IObservableRx<IMgPointerDownArgs> PointerDown { get; }
        UniRx.IObservableRx<IMgPointerUpArgs> PointerUp { get; }
        UniRx.IObservableRx<IMgPointerClickArgs> PointerClick { get; }

        /// <summary>
        /// Shares its args type with PointerClick; the base IMgPointerEventArgs carries the
        /// IsDoubleClick flag.
        /// </summary>
        UniRx.IObservableRx<IMgPointerClickArgs> PointerDoubleClick { get; }
    }
}
