/*
 * Declares a typed property that exposes an undoable value next to fallback, raw fallback and
 * default values, a parent-value flag and an observable stream of fallback values, with Construct
 * supplying the UndoableFactory.
 */
using System;
using UniRx;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public interface IFallbackProperty
    {
        void Construct(UndoableFactory undoableFactory);

        Type ValueType
        {
            get;
        }

        object UndoableValue
        {
            get;
            set;
        }

        object FallbackValue
        {
            get;
        }

        object DefaultValue
        {
            get;
        }

        object RawFallbackValue
        {
            get;
        }

        bool HasParentValue
        {
            get;
        }

        IObservableRx<object> FallbackStream
        {
            get;
        }
    }
}
