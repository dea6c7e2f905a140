using UniRx;
using Zenject;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Filters for the Mgui pointer streams of IMgControlEvents.
    /// </summary>
    public static class MgPointerStreamExtensions
    {
        /// <summary>
        /// Only the events of the left button.
        /// </summary>
        public static IObservableRx<TArgs> LeftButton<TArgs>(this IObservableRx<TArgs> source)
            where TArgs : IMgPointerEventArgs
        {
            return source.Where(args => args.Button == MouseButtons.Left);
        }

        /// <summary>
        /// Only the clicks that are the second of a double click.
        /// </summary>
        public static IObservableRx<TArgs> DoubleClick<TArgs>(this IObservableRx<TArgs> source)
            where TArgs : IMgPointerEventArgs
        {
            return source.Where(args => args.IsDoubleClick);
        }

        /// <summary>
        /// Marks every event that passes as used, so it goes no further.
        /// </summary>
        public static IObservableRx<TArgs> Use<TArgs>(this IObservableRx<TArgs> source)
            where TArgs : IMgEventUsage
        {
            return source.Do(args => args.Use());
        }
    }
}
