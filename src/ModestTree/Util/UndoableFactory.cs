using System;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// Makes undoable values. A new value starts at the default bound for its type with
    /// BindUndoableDefault (an exact type, or an open generic type such as List&lt;&gt;), else at
    /// the type's own default.
    /// </summary>
    public class UndoableFactory
    {
        readonly UndoManager _manager;
        readonly List<Tuple<Type, Func<Type, object>>> _defaults;

        public UndoableFactory(
            UndoManager manager,
            [InjectOptional] List<Tuple<Type, Func<Type, object>>> defaults)
        {
            _manager = manager;
            _defaults = defaults ?? new List<Tuple<Type, Func<Type, object>>>();
        }

        public Undoable<T> Create<T>()
        {
            return Create<T>(TryGetDefaultValue(typeof(T), out var value) ? (T)value : default(T));
        }

        public Undoable<T> Create<T>(T initialValue)
        {
            return new Undoable<T>(_manager, initialValue);
        }

        public UndoableList<T> CreateList<T>()
        {
            return new UndoableList<T>(_manager);
        }

        /// <summary>
        /// An Undoable&lt;valueType&gt;, for callers that know the type only at run time.
        /// </summary>
        public object CreateUntyped(Type valueType)
        {
            var value = TryGetDefaultValue(valueType, out var defaultValue) ? defaultValue : valueType.GetDefaultValue();
            return Activator.CreateInstance(typeof(Undoable<>).MakeGenericType(valueType), _manager, value);
        }

        public bool TryGetDefaultValue(Type valueType, out object value)
        {
            var genericDefinition = valueType.IsGenericType ? valueType.GetGenericTypeDefinition() : null;

            // An exact binding wins over one for the open generic type.
            foreach (var pair in _defaults)
            {
                if (pair.Item1 == valueType)
                {
                    value = pair.Item2(valueType);
                    return true;
                }
            }

            foreach (var pair in _defaults)
            {
                if (genericDefinition != null && pair.Item1 == genericDefinition)
                {
                    value = pair.Item2(valueType);
                    return true;
                }
            }

            value = null;
            return false;
        }
    }
}
