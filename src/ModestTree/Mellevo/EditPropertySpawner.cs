/*
 * Builds EditProperty trees from objects by reflection. The constructor groups custom populator
 * types by target type and creates them lazily through the DI container. Member lists and hints
 * for a type are merged from all type info providers and cached per type. SpawnChildrenFromObjects
 * makes one child per member, building one context per edited object and aggregating them when
 * several objects are edited together, then lets populators for the parent's value type add more
 * children. SpawnProperty takes a node from the pool, links it to its parent, and applies type
 * hints and populator hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModestTree.Util;
using UniRx;
using ModestTree.Mellevo;
using Zenject;

namespace ModestTree.Mellevo
{
    public class EditPropertySpawner
    {
        readonly List<IEditableTypeInfoProvider> _typeInfoProviders;
        readonly EditProperty.Pool _propertyPool;
        readonly ContextSpawner _contextSpawner;
        /// <summary>
        /// The AutoCreateDictionary indexer supplies an empty list for a new key, as the
        /// constructor relies on. Lazy defers building a populator until it is first used.
        /// </summary>
        readonly AutoCreateDictionary<Type, List<Lazy<IEditPropertyPopulator>>> _customPopulators;

        public EditPropertySpawner(
            ContextSpawner contextSpawner,
            EditProperty.Pool propertyPool,
            List<System.Tuple<Type, Type>> customPopulators,
            DiContainer container,
            List<IEditableTypeInfoProvider> typeInfoProviders)
        {
            _typeInfoProviders = typeInfoProviders;
            _propertyPool = propertyPool;
            _contextSpawner = contextSpawner;

            _customPopulators = new AutoCreateDictionary<Type, List<Lazy<IEditPropertyPopulator>>>();

            // Each populator type may be registered only once, so the same populator class cannot
            // serve two target types.
            Assert.That(customPopulators.Select(x => x.Item2).GetDuplicates().IsEmpty(),
                "Found duplicate IEditPropertyPopulator types");

            for (int i = 0; i < customPopulators.Count; i++)
            {
                var populatorType = customPopulators[i].Item2;
                var targetType = customPopulators[i].Item1;
                _customPopulators[targetType].Add(
                    container.InstantiateLazy<IEditPropertyPopulator>(populatorType));
            }
        }

        /// <summary>
        /// Results go into the static _typeInfo, shared by all spawners, so the providers of
        /// whichever spawner first asks about a type decide that type's cached info.
        /// </summary>
        EditableTypeInfo GetInfo(Type type)
        {
            EditableTypeInfo result;

            if (!_typeInfo.TryGetValue(type, out result))
            {
                result = CreateTypeInfo(type);
                _typeInfo.Add(type, result);
            }

            return result;
        }

        /// <summary>
        /// Concatenates members and hints from every provider that returns info, in provider order.
        /// A member reported by two providers appears twice, and a type no provider knows yields
        /// empty lists.
        /// </summary>
        EditableTypeInfo CreateTypeInfo(Type editableType)
        {
            var members = new List<EditablePropertyMemberInfo>();
            var hints = new List<EditHint>();

            foreach (var provider in _typeInfoProviders)
            {
                var info = provider.TryCreateTypeInfo(editableType);

                if (info != null)
                {
                    members.AddRange(info.PropertyMembers);
                    hints.AddRange(info.Hints);
                }
            }

            return new EditableTypeInfo(members, hints);
        }

        public EditProperty SpawnProperty(string propId, string propName, IEditContext context, EditProperty parent)
        {
            // The pool sets the child's _parent before AddChild runs, and AddChild asserts that
            // link, so the two calls must stay in this order.
            var editProperty = _propertyPool.Spawn(parent, propId, propName, context);

            if (parent != null)
            {
                parent.AddChild(editProperty);
            }

            var typeInfo = GetInfo(context.ValueType);

            for (int i = 0; i < typeInfo.Hints.Count; i++)
            {
                var hint = typeInfo.Hints[i];

                // We should not apply property specific hints to child added properties
                // because they won't be specific to them
                editProperty.Hints.Add(hint.Name, hint.Value);
            }

            // Populators registered for the value type, its base types and its interfaces all add
            // hints, after the type-level hints so they can see them. The pooled list is returned
            // when the block ends.
            using (var allPopulatorsForType = DisposeBlock.Spawn())
            {
                var allPopulators = allPopulatorsForType.Spawn<List<IEditPropertyPopulator>>(ListPool<IEditPropertyPopulator>.Instance);
                GetCustomPopulatorsForType(context.ValueType, allPopulators);

                for (int i = 0; i < allPopulators.Count; i++)
                {
                    allPopulators[i].AddHints(editProperty);
                }
            }

            return editProperty;
        }

        /// <summary>
        /// Supports editing several objects at once. The parent must have no children yet, and the
        /// objects must be non-empty, non-null and assignable to editType.
        /// </summary>
        public void SpawnChildrenFromObjects(
            Type editType, List<object> objects, EditProperty parent)
        {
            Assert.That(parent.Children.Count == 0);
            Assert.That(objects.Count != 0);
            Assert.That(objects.All(x => x != null && x.GetType().DerivesFromOrEqual(editType)));

            var typeInfo = GetInfo(editType);

            for (int i = 0; i < typeInfo.PropertyMembers.Count; i++)
            {
                var member = typeInfo.PropertyMembers[i];

                var id = member.MemberInfo.Name;
                // Falls back to the prettified member id when no provider gave a display name.
                var name = string.IsNullOrEmpty(member.Name) ? id.PrettifyId() : member.Name;
                var context = CreateContext(name, objects, member.MemberInfo, member.IsReadOnly);

                // The child's Id is the member name, which GetChild<TObj, TProp> depends on.
                var property = SpawnProperty(id, name, context, parent);

                // Member-level hints are added after the type-level and populator hints that
                // SpawnProperty applied.
                for (int j = 0; j < member.Hints.Count; j++)
                {
                    var hint = member.Hints[j];
                    property.Hints.Add(hint.Name, hint.Value);
                }

                // Any "Condition" predicate that returns false disposes the just-built child. That
                // removes it from the parent and disposes its context, so an excluded member
                // leaves no trace.
                if (property.Hints.GetAll<IEditHintWhenPredicate>("Condition").Any(x => !x.ShouldInclude(property)))
                {
                    property.Dispose();
                    continue;
                }
            }

            // Populators are chosen by parent.Context.ValueType rather than editType. They run
            // after the member children exist.
            using (var allPopulatorsForType = DisposeBlock.Spawn())
            {
                var allPopulators = allPopulatorsForType.Spawn<List<IEditPropertyPopulator>>(ListPool<IEditPropertyPopulator>.Instance);
                GetCustomPopulatorsForType(parent.Context.ValueType, allPopulators);

                if (allPopulators.Count > 0)
                {
                    for (int i = 0; i < allPopulators.Count; i++)
                    {
                        allPopulators[i].SpawnChildProperties(parent);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the order of GetParentTypesAndInterfacesAndSelf; reading Lazy.Value builds a
        /// populator on its first request.
        /// </summary>
        void GetCustomPopulatorsForType(Type valueType, List<IEditPropertyPopulator> result)
        {
            List<Lazy<IEditPropertyPopulator>> info;

            foreach (var targetType in valueType.GetParentTypesAndInterfacesAndSelf())
            {
                if (_customPopulators.TryGetValue(targetType, out info))
                {
                    for (int i = 0; i < info.Count; i++)
                    {
                        result.Add(info[i].Value);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one context per object. When there is a single object its context is returned
        /// directly; with three objects, for example, the three member contexts go to
        /// SpawnAggregate.
        /// </summary>
        IEditContext CreateContext(string name, List<object> objects, MemberInfo memberInfo, bool isReadOnly)
        {
            using (var containedContexts = DisposeBlock.Spawn())
            {
                var memberValContexts = containedContexts.Spawn<List<IEditContext>>(ListPool<IEditContext>.Instance);

                for (int i = 0; i < objects.Count; i++)
                {
                    var contextParent = objects[i];

                    object memberVal;
                    IEditContext memberValContext;

                    if (memberInfo is FieldInfo)
                    {
                        memberVal = ((FieldInfo)memberInfo).GetValue(contextParent);
                    }
                    else if (memberInfo is PropertyInfo)
                    {
                        memberVal = ((PropertyInfo)memberInfo).GetValue(contextParent);
                    }
                    else
                    {
                        throw Assert.CreateException();
                    }

                    // Uses the runtime type, so a member declared as a base type but holding an
                    // IUndoable is handled as undoable. For a null value the declared type is used
                    // instead.
                    var memberValType = memberVal == null ? memberInfo.GetUnderlyingType() : memberVal.GetType();

                    // Undoable and fallback values need a non-null instance because their contexts
                    // wrap the value itself.
                    if (memberValType.DerivesFrom<IUndoable>())
                    {
                        Assert.IsNotNull(memberVal,
                            "Null value found for property '{0}'", name);

                        memberValContext = _contextSpawner.SpawnForUndoable(name, (IUndoable)memberVal, isReadOnly, null, true);
                    }
                    else if (memberValType.IsGenericType && memberValType.GetGenericTypeDefinition() == typeof(UndoableList<>))
                    {
                        memberValContext = _contextSpawner.SpawnForUndoableList(name, (System.Collections.IList)memberVal, isReadOnly, null, true);
                    }
                    else if (memberValType.DerivesFrom<IFallbackProperty>())
                    {
                        Assert.IsNotNull(memberVal,
                            "Null value found when spawning fallback property context for '{0}'", name);

                        memberValContext = _contextSpawner.SpawnForFallbackProperty(
                            name, (IFallbackProperty)memberVal, isReadOnly, null, null, true);
                    }
                    else if (memberValType.IsGenericType && memberValType.GetGenericTypeDefinition() == typeof(ReactiveProperty<>))
                    {
                        throw Assert.CreateException("TODO - create context for reactive property members");
                    }
                    else
                    {
                        // Any other member gets a context bound to the owning object and the
                        // member info.
                        memberValContext = _contextSpawner.SpawnForMember(contextParent, memberInfo, isReadOnly);
                    }

                    memberValContexts.Add(memberValContext);
                }

                IEditContext result;

                if (memberValContexts.Count == 1)
                {
                    result = memberValContexts[0];
                }
                else
                {
                    result = _contextSpawner.SpawnAggregate(memberValContexts);
                }

                return result;
            }
        }

        /// <summary>
        /// A static cache keyed by edited type and shared by every spawner instance.
        /// </summary>
        static Dictionary<Type, EditableTypeInfo> _typeInfo =
            new Dictionary<Type, EditableTypeInfo>();
    }
}
