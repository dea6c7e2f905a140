// Replacement of the DI container the program was written for: the injection attributes, the
// context of one injection, typed extra arguments and lazy injection. Written from the callers.
using System;
using System.Collections.Generic;

namespace Zenject
{
    /// <summary>
    /// Marks a constructor, field, property, method or parameter for injection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Field | AttributeTargets.Property
        | AttributeTargets.Method | AttributeTargets.Parameter)]
    public class InjectAttribute : Attribute
    {
        public object Id { get; set; }
        public bool Optional { get; set; }
        internal bool LocalOnly { get; set; }
    }

    /// <summary>
    /// Like [Inject], but the member keeps its value when nothing is bound.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class InjectOptionalAttribute : InjectAttribute
    {
        public InjectOptionalAttribute()
        {
            Optional = true;
        }
    }

    /// <summary>
    /// Like [Inject], but looks only in the container that builds the object, never its parents.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter)]
    public class InjectLocalAttribute : InjectAttribute
    {
        public InjectLocalAttribute()
        {
            LocalOnly = true;
        }
    }

    /// <summary>
    /// Marks a class that may be built while bindings are validated. Validation is not run here,
    /// so the mark only documents the class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ZenjectAllowDuringValidationAttribute : Attribute
    {
    }

    /// <summary>
    /// Implemented by factories that check their bindings when the container is validated.
    /// </summary>
    public interface IValidatable
    {
        void Validate();
    }

    /// <summary>
    /// One request for a value: what is asked, by whom, under which id.
    /// </summary>
    public class InjectContext
    {
        public DiContainer Container { get; set; }
        public Type MemberType { get; set; }
        public object Identifier { get; set; }
        public string MemberName { get; set; }
        // The type of the object that receives the value (null for a direct Resolve).
        public Type ObjectType { get; set; }
        public object ObjectInstance { get; set; }
        // The request that is building the receiving object.
        public InjectContext ParentContext { get; set; }
        public bool Optional { get; set; }
        public bool LocalOnly { get; set; }
        // An optional member that nothing binds is left as it is.
        internal bool KeepIfUnbound { get; set; }

        public InjectContext()
        {
        }

        public InjectContext(DiContainer container, Type memberType)
            : this(container, memberType, null)
        {
        }

        public InjectContext(DiContainer container, Type memberType, object identifier)
        {
            Container = container;
            MemberType = memberType;
            Identifier = identifier;
        }

        internal InjectContext CreateSubContext(Type memberType, object identifier)
        {
            return new InjectContext(Container, memberType, identifier)
            {
                ObjectType = ObjectType,
                ObjectInstance = ObjectInstance,
                ParentContext = ParentContext,
                Optional = Optional,
                LocalOnly = LocalOnly,
                MemberName = MemberName,
            };
        }
    }

    /// <summary>
    /// An extra argument with the type it is given as.
    /// </summary>
    public class TypeValuePair
    {
        public Type Type;
        public object Value;

        public TypeValuePair(Type type, object value)
        {
            Type = type;
            Value = value;
        }
    }

    /// <summary>
    /// Builds lists of typed extra arguments, so a null argument still has its type.
    /// </summary>
    public static class InjectUtil
    {
        public static List<TypeValuePair> CreateArgList(IEnumerable<object> args)
        {
            var list = new List<TypeValuePair>();
            if (args == null)
            {
                return list;
            }
            foreach (var arg in args)
            {
                if (arg is TypeValuePair pair)
                {
                    list.Add(pair);
                }
                else
                {
                    // A null argument has no type: it goes to the first reference-type parameter left.
                    list.Add(new TypeValuePair(arg?.GetType(), arg));
                }
            }
            return list;
        }

        public static List<TypeValuePair> CreateArgListExplicit<TParam1>(TParam1 param1)
        {
            return new List<TypeValuePair> { new TypeValuePair(typeof(TParam1), param1) };
        }

        public static List<TypeValuePair> CreateArgListExplicit<TParam1, TParam2>(TParam1 param1, TParam2 param2)
        {
            return new List<TypeValuePair>
            {
                new TypeValuePair(typeof(TParam1), param1),
                new TypeValuePair(typeof(TParam2), param2),
            };
        }

        public static List<TypeValuePair> CreateArgListExplicit<TParam1, TParam2, TParam3>(
            TParam1 param1, TParam2 param2, TParam3 param3)
        {
            return new List<TypeValuePair>
            {
                new TypeValuePair(typeof(TParam1), param1),
                new TypeValuePair(typeof(TParam2), param2),
                new TypeValuePair(typeof(TParam3), param3),
            };
        }

        public static List<TypeValuePair> CreateArgListExplicit<TParam1, TParam2, TParam3, TParam4>(
            TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4)
        {
            return new List<TypeValuePair>
            {
                new TypeValuePair(typeof(TParam1), param1),
                new TypeValuePair(typeof(TParam2), param2),
                new TypeValuePair(typeof(TParam3), param3),
                new TypeValuePair(typeof(TParam4), param4),
            };
        }

        public static List<TypeValuePair> CreateArgListExplicit<TParam1, TParam2, TParam3, TParam4, TParam5>(
            TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5)
        {
            return new List<TypeValuePair>
            {
                new TypeValuePair(typeof(TParam1), param1),
                new TypeValuePair(typeof(TParam2), param2),
                new TypeValuePair(typeof(TParam3), param3),
                new TypeValuePair(typeof(TParam4), param4),
                new TypeValuePair(typeof(TParam5), param5),
            };
        }

        public static List<TypeValuePair> CreateArgListExplicit<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6>(
            TParam1 param1, TParam2 param2, TParam3 param3, TParam4 param4, TParam5 param5, TParam6 param6)
        {
            return new List<TypeValuePair>
            {
                new TypeValuePair(typeof(TParam1), param1),
                new TypeValuePair(typeof(TParam2), param2),
                new TypeValuePair(typeof(TParam3), param3),
                new TypeValuePair(typeof(TParam4), param4),
                new TypeValuePair(typeof(TParam5), param5),
                new TypeValuePair(typeof(TParam6), param6),
            };
        }
    }

    /// <summary>
    /// Resolves its value on first use of Value, from the container and request it was made for.
    /// </summary>
    public class LazyInject<T>
    {
        readonly DiContainer _container;
        readonly InjectContext _context;
        bool _hasValue;
        T _value;

        public LazyInject(DiContainer container, InjectContext context)
        {
            _container = container;
            _context = context;
        }

        public T Value
        {
            get
            {
                if (!_hasValue)
                {
                    _value = (T)_container.Resolve(_context);
                    _hasValue = true;
                }
                return _value;
            }
        }
    }

    public class ZenjectException : Exception
    {
        public ZenjectException(string message)
            : base(message)
        {
        }

        public ZenjectException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
