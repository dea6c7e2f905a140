/*
 * Builds objects through a DiContainer bound with the id "Rx" instead of the container that
 * resolves the factory, in six generic variants taking zero to six arguments. Each variant stores
 * the injected container. Its Create asks that container to construct the result type, passing the
 * caller's arguments as an explicit argument list that the container uses alongside its own
 * bindings. Validate performs the same construction with a default value for every argument and
 * discards the object, so a missing binding surfaces as a container error before any real Create
 * call.
 */
using Zenject;

namespace ModestTree.Util
{
    // You can extend these classes to add your own custom factory method arguments while injecting a separate
    // subcontainer that is used to resolve sub dependencies
    public class UndoableReactiveModelFactory<T> : IFactory<T>, IValidatable, IUndoableReactiveModelFactory
    {
        /// <summary>
        /// Container that builds every instance; it is set once in the constructor and never
        /// replaced.
        /// </summary>
        readonly DiContainer _subContainer;

        /// <summary>
        /// The Id on the attribute selects the DiContainer bound with that id instead of the
        /// default one.
        /// </summary>
        public UndoableReactiveModelFactory(
            [Inject(Id = "Rx")] DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public T Create()
        {
            // No arguments are passed, so every constructor dependency of T must be resolvable
            // from the subcontainer.
            return _subContainer.Instantiate<T>();
        }

        // This is used at edit-time to validate the number of dependencies
        public void Validate()
        {
            // The non-generic overload builds the same type, and its result is dropped.
            _subContainer.Instantiate(typeof(T));
        }
    }

    public class UndoableReactiveModelFactory<TParam1, TValue> : IFactory<TParam1, TValue>, IValidatable, IUndoableReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public UndoableReactiveModelFactory(
            [Inject(Id = "Rx")] DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param)
        {
            // The parameter is wrapped in an explicit argument list, so TValue's constructor can
            // receive it without a binding for it in the subcontainer.
            return _subContainer.InstantiateExplicit<TValue>(
                InjectUtil.CreateArgListExplicit(param));
        }

        // This is used at edit-time to validate the number of dependencies
        public void Validate()
        {
            // default(TParam1) is null for reference types and zero for value types, and the
            // constructor receives exactly that during validation.
            _subContainer.InstantiateExplicit(
                typeof(TValue), InjectUtil.CreateArgListExplicit(default(TParam1)));
        }
    }

    public class UndoableReactiveModelFactory<TParam1, TParam2, TValue> : IFactory<TParam1, TParam2, TValue>, IValidatable, IUndoableReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public UndoableReactiveModelFactory(
            [Inject(Id = "Rx")] DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2)
        {
            // Both arguments go into one explicit list in parameter order, and any other
            // constructor parameters still come from the subcontainer.
            return _subContainer.InstantiateExplicit<TValue>(
                InjectUtil.CreateArgListExplicit(param1, param2));
        }

        // This is used at edit-time to validate the number of dependencies
        public void Validate()
        {
            // A constructor that rejects null or zero arguments will throw here, because only
            // default values are supplied.
            _subContainer.InstantiateExplicit(
                typeof(TValue), InjectUtil.CreateArgListExplicit(
                    default(TParam1), default(TParam2)));
        }
    }

    public class UndoableReactiveModelFactory<TParam1, TParam2, TParam3, TValue> : IFactory<TParam1, TParam2, TParam3, TValue>, IValidatable, IUndoableReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public UndoableReactiveModelFactory(
            [Inject(Id = "Rx")] DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2, TParam3 param3)
        {
            // This follows the same pattern with three arguments; only the arity differs from the
            // two-argument variant.
            return _subContainer.InstantiateExplicit<TValue>(
                InjectUtil.CreateArgListExplicit(param1, param2, param3));
        }

        // This is used at edit-time to validate the number of dependencies
        public void Validate()
        {
            // Three default values, one per parameter type, keep the argument types the same as
            // those Create would pass.
            _subContainer.InstantiateExplicit(
                typeof(TValue), InjectUtil.CreateArgListExplicit(
                    default(TParam1), default(TParam2), default(TParam3)));
        }
    }

    public class UndoableReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TValue> : IFactory<TParam1, TParam2, TParam3, TParam4, TValue>, IValidatable, IUndoableReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public UndoableReactiveModelFactory(
            [Inject(Id = "Rx")] DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4)
        {
            // The four caller values are forwarded in the order of Create's parameters.
            return _subContainer.InstantiateExplicit<TValue>(
                InjectUtil.CreateArgListExplicit(param1, param2, param3, param4));
        }

        // This is used at edit-time to validate the number of dependencies
        public void Validate()
        {
            // As in the other variants, the object built here is discarded.
            _subContainer.InstantiateExplicit(
                typeof(TValue), InjectUtil.CreateArgListExplicit(
                    default(TParam1), default(TParam2), default(TParam3), default(TParam4)));
        }
    }

    public class UndoableReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue> : IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue>, IValidatable, IUndoableReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public UndoableReactiveModelFactory(
            [Inject(Id = "Rx")] DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5)
        {
            // This forwards five arguments and is otherwise identical to the smaller variants.
            return _subContainer.InstantiateExplicit<TValue>(
                InjectUtil.CreateArgListExplicit(param1, param2, param3, param4, param5));
        }

        // This is used at edit-time to validate the number of dependencies
        public void Validate()
        {
            // Five default values match the types that Create forwards.
            _subContainer.InstantiateExplicit(
                typeof(TValue), InjectUtil.CreateArgListExplicit(
                    default(TParam1), default(TParam2), default(TParam3), default(TParam4), default(TParam5)));
        }
    }

    public class UndoableReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> : IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue>, IValidatable, IUndoableReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public UndoableReactiveModelFactory(
            [Inject(Id = "Rx")] DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6)
        {
            // Six arguments is the largest arity among these factories.
            return _subContainer.InstantiateExplicit<TValue>(
                InjectUtil.CreateArgListExplicit(param1, param2, param3, param4, param5, param6));
        }

        // This is used at edit-time to validate the number of dependencies
        public void Validate()
        {
            // Validation here covers the six-argument construction path with default values.
            _subContainer.InstantiateExplicit(
                typeof(TValue), InjectUtil.CreateArgListExplicit(
                    default(TParam1), default(TParam2), default(TParam3), default(TParam4), default(TParam5), default(TParam6)));
        }
    }
}
