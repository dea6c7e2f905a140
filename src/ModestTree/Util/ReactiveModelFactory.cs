/*
 * Builds model objects through a Zenject container injected under the id "Rx", with one class for
 * each count of constructor arguments from zero to six. Each class keeps that container in a
 * field. Create passes the caller's arguments to the container, which constructs the requested
 * type and fills its other dependencies from its own bindings. Validate runs the same construction
 * with default arguments and throws the result away, so a validation pass fails if the type cannot
 * be built. The installer only supplies the "Rx" container to classes implementing
 * IReactiveModelFactory.
 */
using Zenject;

namespace ModestTree.Util
{
    public class ReactiveModelFactory<T> : IFactory<T>, IReactiveModelFactory
    {
        /// <summary>
        /// Set once by the constructor; both Create and Validate build through this container.
        /// </summary>
        readonly DiContainer _subContainer;

        /// <summary>
        /// The Id attribute makes injection accept only the binding registered under "Rx", not an
        /// unnamed container.
        /// </summary>
        public ReactiveModelFactory(
            [Inject(Id = "Rx")]
            DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public T Create()
        {
            // No arguments are passed, so every constructor parameter of T must come from the
            // container's bindings.
            return _subContainer.Instantiate<T>();
        }

        public void Validate()
        {
            // Uses the non-generic overload and ignores the returned instance; the only thing that
            // matters is whether construction succeeds.
            _subContainer.Instantiate(typeof(T));
        }
    }

    public class ReactiveModelFactory<TParam1, TValue> : IFactory<TParam1, TValue>, IReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public ReactiveModelFactory(
            [Inject(Id = "Rx")]
            DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param)
        {
            // CreateArgListExplicit records each argument with its declared generic type, so the
            // container matches it to a constructor parameter of that type even when the value is
            // null; other parameters are resolved from bindings.
            return _subContainer.InstantiateExplicit<TValue>(InjectUtil.CreateArgListExplicit(param));
        }

        public void Validate()
        {
            // default(TParam1) is null for reference types and zero for numeric types; because the
            // explicit type keeps such a value matchable, validation checks that TValue can be
            // built without real input.
            _subContainer.InstantiateExplicit(typeof(TValue), InjectUtil.CreateArgListExplicit(default(TParam1)));
        }
    }

    public class ReactiveModelFactory<TParam1, TParam2, TValue> : IFactory<TParam1, TParam2, TValue>, IReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public ReactiveModelFactory(
            [Inject(Id = "Rx")]
            DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2)
        {
            // Works like the one-argument form, with the values recorded under TParam1 and
            // TParam2.
            return _subContainer.InstantiateExplicit<TValue>(
                InjectUtil.CreateArgListExplicit(param1, param2));
        }

        public void Validate()
        {
			// If TParam1 is string and TParam2 is int, validation passes null and 0.
			_subContainer.InstantiateExplicit(typeof(TValue), InjectUtil.CreateArgListExplicit(default(TParam1), default(TParam2)));
		}
    }

    public class ReactiveModelFactory<TParam1, TParam2, TParam3, TValue> : IFactory<TParam1, TParam2, TParam3, TValue>, IReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public ReactiveModelFactory(
            [Inject(Id = "Rx")]
            DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2, TParam3 param3)
        {
            // The arguments are recorded in order under their three declared types.
            return _subContainer.InstantiateExplicit<TValue>(
                InjectUtil.CreateArgListExplicit(param1, param2, param3));
        }

        public void Validate()
        {
			_subContainer.InstantiateExplicit(typeof(TValue), InjectUtil.CreateArgListExplicit(
				default(TParam1), default(TParam2), default(TParam3)));
		}
    }

    public class ReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TValue> : IFactory<TParam1, TParam2, TParam3, TParam4, TValue>, IReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public ReactiveModelFactory(
            [Inject(Id = "Rx")]
            DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4)
        {
            return _subContainer.InstantiateExplicit<TValue>(InjectUtil.CreateArgListExplicit(
                param1, param2, param3, param4));
        }

        public void Validate()
        {
			_subContainer.InstantiateExplicit(typeof(TValue), InjectUtil.CreateArgListExplicit(
				default(TParam1), default(TParam2), default(TParam3), default(TParam4)));
		}
    }

    public class ReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue> : IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TValue>, IReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public ReactiveModelFactory(
            [Inject(Id = "Rx")]
            DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5)
        {
            return _subContainer.InstantiateExplicit<TValue>(InjectUtil.CreateArgListExplicit(
                param1, param2, param3, param4, param5));
        }

        public void Validate()
        {
			_subContainer.InstantiateExplicit(typeof(TValue), InjectUtil.CreateArgListExplicit(
				default(TParam1), default(TParam2), default(TParam3), default(TParam4), default(TParam5)));
		}
    }

    public class ReactiveModelFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue> : IFactory<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, TValue>, IReactiveModelFactory
    {
        readonly DiContainer _subContainer;

        public ReactiveModelFactory(
            [Inject(Id = "Rx")]
            DiContainer subContainer)
        {
            _subContainer = subContainer;
        }

        public TValue Create(TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6)
        {
            return _subContainer.InstantiateExplicit<TValue>(InjectUtil.CreateArgListExplicit(
                param1, param2, param3, param4, param5, param6));
        }

        public void Validate()
        {
			// Six default values are passed, following the same pattern as the smaller versions.
			_subContainer.InstantiateExplicit(typeof(TValue), InjectUtil.CreateArgListExplicit(
				default(TParam1), default(TParam2), default(TParam3), default(TParam4), default(TParam5), default(TParam6)));
		}
    }
}
