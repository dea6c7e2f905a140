/*
 * Builds the edit contexts that this namespace uses to read and write a single value, and each
 * context comes from a pool that the DI container injects through the constructor. Callers choose
 * the context by source: a plain value, a field or property found by reflection, an undoable value
 * or list, a fallback property, getter and setter delegates, or one item in a list. Some methods
 * wrap an existing context instead, for nullable unwrapping, type conversion, fallback matching or
 * combining several contexts into one aggregate. Pooled contexts must be despawned, and
 * ConversionContext is the only one created with new instead of from a pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UniRx;
using ModestTree.Util;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    // Responsible for spawning property sets into aggregate contexts
    // Make sure to dispose the returned context
    public class ContextSpawner
    {
        readonly NullableConverterContext.Pool _nullableConverterContextPool;
        readonly PropertyContext.Pool _propertyContextSpawner;
        readonly ValueContext.Pool _valueContextPool;
        readonly ListIndexContext.Pool _listIndexContextPool;
        readonly UndoableContext.Pool _undoableContextPool;
        readonly UndoableListContext.Pool _undoableListContextPool;
        readonly FallbackContext.Pool _fallbackContextPool;
        readonly FieldContext.Pool _fieldContextPool;
        readonly FallbackContextWrapper.Pool _fallbackContextWrapperPool;
        readonly AggregateContext.Pool _aggregateContextPool;
        readonly DiContainer _instantiator;

        public ContextSpawner(
            DiContainer instantiator,
            AggregateContext.Pool aggregateContextPool,
            FieldContext.Pool fieldContextPool,
            UndoableContext.Pool undoableContextPool,
            UndoableListContext.Pool undoableListContextPool,
            FallbackContext.Pool fallbackContextPool,
            FallbackContextWrapper.Pool fallbackContextWrapperPool,
            ListIndexContext.Pool listIndexContextPool,
            ValueContext.Pool valueContextPool,
            PropertyContext.Pool propertyContextSpawner,
            NullableConverterContext.Pool nullableConverterContextPool)
        {
            _nullableConverterContextPool = nullableConverterContextPool;

            _propertyContextSpawner = propertyContextSpawner;
            _valueContextPool = valueContextPool;
            _listIndexContextPool = listIndexContextPool;
            _undoableContextPool = undoableContextPool;
            _fallbackContextPool = fallbackContextPool;
            _undoableListContextPool = undoableListContextPool;
            _fallbackContextWrapperPool = fallbackContextWrapperPool;
            _fieldContextPool = fieldContextPool;
            _aggregateContextPool = aggregateContextPool;
            _instantiator = instantiator;
        }

        /// <summary>
        /// The list context must hold a non-null generic list value when this is called, because
        /// ListIndexContext checks this and reads the element type while it is being spawned.
        /// </summary>
        public ListIndexContext SpawnListItemContext(IEditContext listContext, int index)
        {
            return _listIndexContextPool.Spawn(listContext, index);
        }

        public NullableConverterContext SpawnNullableConverter(IEditContext context)
        {
            return _nullableConverterContextPool.Spawn(context);
        }

        /// <summary>
        /// All the sub-contexts must share one ValueType. For example, an int context and a float
        /// context fail this check, and the exception lists every context's type name, such as
        /// "Int32, Single".
        /// </summary>
        public AggregateContext SpawnAggregate(IReadOnlyList<IEditContext> contexts)
        {
            // An empty list is rejected before the type check, so the aggregate always has at
            // least one sub-context.
            Assert.That(contexts.Count != 0);

            var valueType = contexts
                .Select(x => x.ValueType).Distinct().OnlyOrDefault();

            if (valueType == null)
            {
                throw Assert.CreateException("Invalid set of types given: {0}", contexts.Select(x => x.ValueType.PrettyName()).Join(", "));
            }

            return _aggregateContextPool.Spawn(valueType, contexts);
        }

        /// <summary>
        /// T is fixed when the code is compiled, so a null string passed here still produces a
        /// context of type string.
        /// </summary>
        public ValueContext SpawnForValue<T>(T value, bool isReadOnly)
        {
            return SpawnForValue(typeof(T), value, isReadOnly);
        }

        // valueType needs to be passed separately so that it is correct even when null is the value
        public ValueContext SpawnForValue(Type valueType, object value, bool isReadOnly)
        {
            return _valueContextPool.Spawn(valueType, value, isReadOnly);
        }

        /// <summary>
        /// The lambda body must be a plain member access such as x =&gt; x.Name. A body that
        /// contains a conversion is not a MemberExpression, and the cast throws
        /// InvalidCastException.
        /// </summary>
        public IEditContext SpawnForMember<TOwner, TProp>(
            TOwner obj, Expression<Func<TOwner, TProp>> lambda, bool forceReadOnly)
        {
            var propertyExpr = (MemberExpression)lambda.Body;
            return SpawnForMember(obj, propertyExpr.Member, forceReadOnly);
        }

        /// <summary>
        /// Instance and static members are searched whether they are public or not. The name must
        /// resolve to exactly one member, and that member must be a field or a property, or the
        /// overload below throws.
        /// </summary>
        public IEditContext SpawnForMember(object obj, string memberName, bool forceReadOnly)
        {
            Assert.That(obj != null, "null object paramater");

            var members = obj.GetType().GetMember(
                memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.GetField | BindingFlags.GetProperty);

            Assert.That(members.Length != 0, "matching member not found");
            Assert.That(members.Length == 1, "too many matching members found");

            return SpawnForMember(obj, members[0], forceReadOnly);
        }

        /// <summary>
        /// Fields and properties each go to their own pool. The property pool receives null as its
        /// third argument, and any other MemberInfo kind, such as a method, throws with the name of
        /// its runtime type.
        /// </summary>
        public IEditContext SpawnForMember(object obj, MemberInfo info, bool forceReadOnly)
        {
            if (info is FieldInfo)
            {
                return _fieldContextPool.Spawn(obj, (FieldInfo)info, forceReadOnly);
            }

            if (info is PropertyInfo)
            {
                return _propertyContextSpawner.Spawn(obj, (PropertyInfo)info, null, forceReadOnly);
            }

            throw Assert.CreateException("Invalid member type '{0}'", info.GetType().Name);
        }

        public IEditContext SpawnForUndoable(
            string name, IUndoable undoable, bool isReadOnly, Type valueType = null, bool canGetValue = true)
        {
            // An explicit valueType takes priority, and the undoable's own ValueType is used only
            // when none is given.
            valueType = valueType ?? undoable.ValueType;

            return _undoableContextPool.Spawn(name, undoable, valueType, isReadOnly, canGetValue);
        }

        public IEditContext SpawnForUndoableList(
            string name, IList undoableList, bool isReadOnly, Type valueType = null, bool canGetValue = true)
        {
            if (valueType == null)
            {
                // When no type is given, the first generic argument of the list's runtime type is
                // used. For example, List<Vector3> gives Vector3, so a list whose runtime type is
                // not generic must supply valueType.
                valueType = undoableList.GetType().GetGenericArguments()[0];
            }

            return _undoableListContextPool.Spawn(name, undoableList, valueType, isReadOnly, canGetValue);
        }

        public IEditContext SpawnForFallbackProperty(
            string name, IFallbackProperty fallbackProperty, bool isReadOnly, IFallbackProperty overrideProperty = null, Type valueType = null, bool canGetValue = true)
        {
            // The type comes from the fallback property and not from the override property. The
            // override property is passed through unchanged and may be null.
            valueType = valueType ?? fallbackProperty.ValueType;

            return _fallbackContextPool.Spawn(name, fallbackProperty, overrideProperty, valueType, isReadOnly, canGetValue);
        }

        public MethodsContext<T> SpawnForMethods<T>(Action<T> setter, Func<T> getter, Func<IDisposable> beginChange)
        {
            // The parameters arrive as (setter, getter), but the static pool takes them as
            // (getter, setter, beginChange), which matches the order MethodsContext.OnSpawned
            // expects.
            return MethodsContext<T>.Pool.Spawn(getter, setter, beginChange);
        }

        public ConversionContext<TSource, TEdit> SpawnConvertWrapper<TSource, TEdit>(
            IEditContext subContext,
            Func<TEdit, TSource> convertToSource,
            Func<TSource, TEdit> convertFromSource,
            bool forceIsReadOnly = false)
        {
            // This context is created with new rather than taken from a pool. Disposing it only
            // drops its subscription to subContext and does not dispose subContext.
            return new ConversionContext<TSource, TEdit>(subContext, forceIsReadOnly, convertToSource, convertFromSource);
        }

        public FallbackContextWrapper SpawnFallbackWrapper(IEditContext context)
        {
            return _fallbackContextWrapperPool.Spawn(context);
        }
    }
}
