/*
 * Rx operators that mark each event args passing through a stream as used, through a Do side
 * effect, and pass the same values on so a chain can continue. Nothing is used until the stream is
 * subscribed and a value flows. Only values that reach the operator are used, so filters placed
 * before it decide what gets consumed.
 */
using UnityEngine;
using UniRx;

namespace ModestTree.Dalrelor
{
    public static class UniRxMguiExtensions
    {
        public static UniRx.IObservableRx<MgDragDropArgs> Use(this UniRx.IObservableRx<MgDragDropArgs> args)
        {
            return args.Do(x => x.Use());
        }

        public static UniRx.IObservableRx<MgDragEnterArgs> Use(this UniRx.IObservableRx<MgDragEnterArgs> args)
        {
            return args.Do(x => x.Use());
        }

        /// <summary>
        /// Both extra arguments go to MgDragStartArgs.Use for every value; data defaults to null
        /// and the accept method to Silent.
        /// </summary>
        public static UniRx.IObservableRx<MgDragStartArgs> Use(this UniRx.IObservableRx<MgDragStartArgs> args, object data = null,
                                                               MgDragAcceptMethods acceptMethod = MgDragAcceptMethods.Silent)
        {
            return args.Do(x => x.Use(data, acceptMethod));
        }

        public static UniRx.IObservableRx<MgKeyDownArgs> Use(this UniRx.IObservableRx<MgKeyDownArgs> args)
        {
            return args.Do(x => x.Use());
        }

        public static UniRx.IObservableRx<MgKeyPressArgs> Use(this UniRx.IObservableRx<MgKeyPressArgs> args)
        {
            return args.Do(x => x.Use());
        }

        public static UniRx.IObservableRx<MgMouseClickArgs> Use(this UniRx.IObservableRx<MgMouseClickArgs> args)
        {
            return args.Do(x => x.Use());
        }

        public static UniRx.IObservableRx<MgMouseDownArgs> Use(this UniRx.IObservableRx<MgMouseDownArgs> args)
        {
            return args.Do(x => x.Use());
        }

        public static UniRx.IObservableRx<MgMouseEnterArgs> Use(this UniRx.IObservableRx<MgMouseEnterArgs> args)
        {
            return args.Do(x => x.Use());
        }

        /// <summary>
        /// The same usedHit is handed to every raycast args' Use; with the default, null is passed.
        /// </summary>
        public static UniRx.IObservableRx<MgMouseRaycastArgs> Use(this UniRx.IObservableRx<MgMouseRaycastArgs> args, MgRaycastHit usedHit = null)
        {
            return args.Do(x => x.Use(usedHit));
        }

        public static UniRx.IObservableRx<MgMouseWheelArgs> Use(this UniRx.IObservableRx<MgMouseWheelArgs> args)
        {
            return args.Do(x => x.Use());
        }
    }
}
