/*
 * Adds Zenject binder extensions that point a factory binding at UndoableReactiveModelFactory with
 * the binder's own type arguments. FromRxFactory takes an RxFactoryTypes value and picks between
 * that undoable factory and RxDiContainerExtensions.FromRxFactory. Both families have one overload
 * for each factory arity from zero to six parameters. Each method returns the binder produced by
 * the call it makes, so callers keep chaining conditions, copying and non-lazy settings after it.
 */
using ModestTree;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Util
{
    public static class UndoDiContainerExtensions
    {
        /// <summary>
        /// The factory type takes the same type arguments in the same order as the binder, so the
        /// created value type and its six construction parameters match the binding exactly.
        /// </summary>
        public static ConditionCopyNonLazyBinder FromUndoableRxFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> binder)
        {
            // FromFactory registers the factory type with the container; this method does no
            // resolution of its own.
            return binder.FromFactory<UndoableReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue>>();
        }

        public static ConditionCopyNonLazyBinder FromUndoableRxFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TParam3, TParam4, TParam5, TValue> binder)
        {
            return binder.FromFactory<UndoableReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue>>();
        }

        public static ConditionCopyNonLazyBinder FromUndoableRxFactory<TParam1, TParam2, TParam3, TParam4, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TParam3, TParam4, TValue> binder)
        {
            return binder.FromFactory<UndoableReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TValue>>();
        }

        public static ConditionCopyNonLazyBinder FromUndoableRxFactory<TParam1, TParam2, TParam3, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TParam3, TValue> binder)
        {
            return binder.FromFactory<UndoableReactiveModelFactory<TParam1, TParam2, TParam3, TValue>>();
        }

        public static ConditionCopyNonLazyBinder FromUndoableRxFactory<TParam1, TParam2, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TValue> binder)
        {
            return binder.FromFactory<UndoableReactiveModelFactory<TParam1, TParam2, TValue>>();
        }

        public static ConditionCopyNonLazyBinder FromUndoableRxFactory<TParam1, TValue>(
            this FactoryFromBinder <TParam1, TValue> binder)
        {
            return binder.FromFactory<UndoableReactiveModelFactory<TParam1, TValue>>();
        }

        /// <summary>
        /// The parameterless arity returns ArgConditionCopyNonLazyBinder rather than
        /// ConditionCopyNonLazyBinder, because that is what FromFactory gives for a
        /// one-type-argument binder, so argument settings can still follow.
        /// </summary>
        public static ArgConditionCopyNonLazyBinder FromUndoableRxFactory<T>(
            this FactoryFromBinder <T> binder)
        {
            return binder.FromFactory<UndoableReactiveModelFactory<T>>();
        }

        /// <summary>
        /// Only RxFactoryTypes.Undoable selects the undoable factory; every other value, including
        /// any value outside the named members, goes to the plain reactive factory.
        /// </summary>
        public static ConditionCopyNonLazyBinder FromRxFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> binder, RxFactoryTypes type)
        {
            // The undoable branch reuses the matching FromUndoableRxFactory overload above, so
            // both families create the same factory type for a given arity.
            return type == RxFactoryTypes.Undoable ? binder.FromUndoableRxFactory() : RxDiContainerExtensions.FromRxFactory(binder);
        }

        public static ConditionCopyNonLazyBinder FromRxFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TParam3, TParam4, TParam5, TValue> binder, RxFactoryTypes type)
        {
            return type == RxFactoryTypes.Undoable ? binder.FromUndoableRxFactory() : RxDiContainerExtensions.FromRxFactory(binder);
        }

        public static ConditionCopyNonLazyBinder FromRxFactory<TParam1, TParam2, TParam3, TParam4, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TParam3, TParam4, TValue> binder, RxFactoryTypes type)
        {
            return type == RxFactoryTypes.Undoable ? binder.FromUndoableRxFactory() : RxDiContainerExtensions.FromRxFactory(binder);
        }

        public static ConditionCopyNonLazyBinder FromRxFactory<TParam1, TParam2, TParam3, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TParam3, TValue> binder, RxFactoryTypes type)
        {
            return type == RxFactoryTypes.Undoable ? binder.FromUndoableRxFactory() : RxDiContainerExtensions.FromRxFactory(binder);
        }

        public static ConditionCopyNonLazyBinder FromRxFactory<TParam1, TParam2, TValue>(
            this FactoryFromBinder <TParam1, TParam2, TValue> binder, RxFactoryTypes type)
        {
            return type == RxFactoryTypes.Undoable ? binder.FromUndoableRxFactory() : RxDiContainerExtensions.FromRxFactory(binder);
        }

        public static ConditionCopyNonLazyBinder FromRxFactory<TParam1, TValue>(
            this FactoryFromBinder <TParam1, TValue> binder, RxFactoryTypes type)
        {
            return type == RxFactoryTypes.Undoable ? binder.FromUndoableRxFactory() : RxDiContainerExtensions.FromRxFactory(binder);
        }

        /// <summary>
        /// The same selection for factories without parameters; both branches return the
        /// ArgConditionCopyNonLazyBinder form.
        /// </summary>
        public static ArgConditionCopyNonLazyBinder FromRxFactory<T>(
            this FactoryFromBinder <T> binder, RxFactoryTypes type)
        {
            return type == RxFactoryTypes.Undoable ? binder.FromUndoableRxFactory() : RxDiContainerExtensions.FromRxFactory(binder);
        }
    }
}
