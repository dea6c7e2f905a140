/*
 * A pooled tree node for one editable value, holding an id, a display name, an IEditContext,
 * hints, child nodes and a parent link. Nodes come from the nested Pool: Reinitialize passes
 * parent, id, name and context to OnSpawned, and Dispose hands the node back so the pool's
 * OnDespawned hook tears it down. Visibility is true unless some registered VisibilityController
 * forces it off, and it is published through a ReactiveProperty. Child lookups by name, id, value
 * type or hint return a child only when exactly one child matches, and null or an assertion
 * otherwise. Despawning cascades through the children, and each child removes itself from its
 * parent's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Through IDisposableCollector, other code can attach disposables whose lifetime ends when
    /// this property goes back to the pool.
    /// </summary>
    public sealed class EditProperty : IDisposable, IDisposableCollector
    {
        /// <summary>
        /// The pool this instance returns itself to in Dispose, also used to detect a second
        /// return.
        /// </summary>
        readonly Pool _pool;

        string _name;
        string _id;
        IEditContext _context;

        EditProperty _parent;

        readonly EditHintCollection _hints = new EditHintCollection();

        /// <summary>
        /// A new instance starts false; OnSpawned sets it true and OnVisibilityControllerChanged
        /// recomputes it.
        /// </summary>
        readonly ReactiveProperty<bool> _isVisible = new ReactiveProperty<bool>();
        /// <summary>
        /// Filled by VisibilityController.OnSpawned and cleared in OnDespawned after each
        /// controller is marked HasUnregistered.
        /// </summary>
        readonly List<VisibilityController> _visibilityControllers = new List<VisibilityController>();
        readonly List<EditProperty> _children = new List<EditProperty>();
        /// <summary>
        /// Flushed first in OnDespawned, so OnSpawned can assert it is empty when the instance is
        /// reused.
        /// </summary>
        readonly DisposeGroup _disposables = new DisposeGroup();

        public EditProperty(Pool pool)
        {
            _pool = pool;
        }

        /// <summary>
        /// The controller's pool hook adds it to this property's list with ForceInvisible false, so
        /// visibility needs no recompute yet; the caller releases it with Despawn.
        /// </summary>
        public VisibilityController AddVisibilityController()
        {
            return VisibilityController.Pool.Spawn(this);
        }

        /// <summary>
        /// Reset to null when the property is despawned.
        /// </summary>
        public PropertyEditor Editor
        {
            get;
            set;
        }

        public bool IsVisible
        {
            get
            {
                return _isVisible.Value;
            }
        }

        public IObservableRx<bool> IsVisibleStream
        {
            get
            {
                return _isVisible;
            }
        }

        /// <summary>
        /// The result is visible unless any controller forces it off. For example, with two
        /// controllers where one has ForceInvisible true, the value is false. With no controllers
        /// the value is true.
        /// </summary>
        void OnVisibilityControllerChanged()
        {
            var value = true;

            for (int i = 0; i < _visibilityControllers.Count; i++)
            {
                if (_visibilityControllers[i].ForceInvisible)
                {
                    value = false;
                    break;
                }
            }

            _isVisible.Value = value;
        }

        /// <summary>
        /// A pooled flag holder that lets independent callers hide the owning property. While live,
        /// it either sits in its owner's list or has HasUnregistered set because the owner was
        /// despawned first.
        /// </summary>
        public class VisibilityController
        {
            /// <summary>
            /// Static and shared by every EditProperty; the spawn argument is the owner the
            /// controller registers with.
            /// </summary>
            public static readonly StaticMemoryPool<EditProperty, VisibilityController> Pool =
                new StaticMemoryPool<EditProperty, VisibilityController>(OnSpawned, OnDespawned);

            bool _forceInvisible = false;

            EditProperty _owner;

            static void OnSpawned(EditProperty owner, VisibilityController that)
            {
                // HasUnregistered is reset in OnDespawned, so a controller that comes back from
                // the pool must start registered.
                Assert.That(!that.HasUnregistered);
                that._owner = owner;
                that._forceInvisible = false;
                owner._visibilityControllers.Add(that);
            }

            /// <summary>
            /// When the owner is already despawned, its list was cleared, so removal is skipped.
            /// Otherwise the controller is removed and the owner recomputes visibility, so a
            /// controller that was hiding the property stops hiding it. All fields are then reset
            /// for reuse.
            /// </summary>
            static void OnDespawned(VisibilityController that)
            {
                if (!that.HasUnregistered)
                {
                    that._owner._visibilityControllers.RemoveWithConfirm(that);
                    that._owner.OnVisibilityControllerChanged();
                }

                that._owner = null;
                that._forceInvisible = false;
                that.HasUnregistered = false;
            }

            public bool ForceInvisible
            {
                get
                {
                    return _forceInvisible;
                }
                set
                {
                    // Only a real change triggers the owner recompute. _owner is non-null only
                    // between spawn and despawn, so the setter needs a live controller.
                    if (_forceInvisible != value)
                    {
                        _forceInvisible = value;
                        _owner.OnVisibilityControllerChanged();
                    }
                }
            }

            /// <summary>
            /// Set by the owner's OnDespawned so that this controller's later Despawn leaves the
            /// owner alone.
            /// </summary>
            public bool HasUnregistered
            {
                get;
                set;
            }

            public void Despawn()
            {
                Pool.Despawn(this);
            }
        }

        /// <summary>
        /// The asserts require the state that OnDespawned or the constructor leaves behind.
        /// Visibility restarts as true because the new use has no controllers forcing it off.
        /// </summary>
        void OnSpawned(EditProperty parent, string id, string name, IEditContext context)
        {
            Assert.That(_disposables.IsEmpty);
            Assert.IsNull(_name);
            Assert.IsNull(_id);
            Assert.IsNull(_context);
            Assert.IsNull(_parent);
            Assert.That(_hints.Hints.Count == 0);
            Assert.That(_children.Count == 0);

            _isVisible.Value = true;

            _parent = parent;
            _name = name;
            _id = id;
            _context = context;
        }

        /// <summary>
        /// The order matters. Controllers are marked before the list is cleared so their own
        /// Despawn skips the owner. Children are disposed while this node still exists, and each
        /// child removes itself from _children. The node is then detached from its parent, and
        /// finally the context it owns is disposed.
        /// </summary>
        void OnDespawned()
        {
            _disposables.Flush();

            for (int i = 0; i < _visibilityControllers.Count; i++)
            {
                _visibilityControllers[i].HasUnregistered = true;
            }
            _visibilityControllers.Clear();

            _hints.Clear();

            DespawnChildren();

            if (_parent != null)
            {
                _parent._children.RemoveWithConfirm(this);
                _parent = null;
            }

            _name = null;
            _id = null;
            _context.Dispose();
            _context = null;

            Editor = null;
        }

        public void AddDisposable(IDisposable disposable)
        {
            _disposables.Add(disposable);
        }

        /// <summary>
        /// The double-return check runs before Despawn, while Name is still set for the message.
        /// </summary>
        public void Dispose()
        {
            Assert.That(!_pool.InactiveItems.Contains(this),
                "Attempted to return property '{0}' to the pool twice", Name);

            _pool.Despawn(this);
        }

        public EditProperty Parent
        {
            get
            {
                return _parent;
            }
        }

        public EditHintCollection Hints
        {
            get
            {
                return _hints;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public string Id
        {
            get
            {
                return _id;
            }
        }

        public IEditContext Context
        {
            get
            {
                return _context;
            }
        }

        public IReadOnlyList<EditProperty> Children
        {
            get
            {
                return _children;
            }
        }

        /// <summary>
        /// Walks up the tree, nearest parent first, with one nested iterator per level. For C under
        /// B under root A, C yields B then A, and the root yields nothing.
        /// </summary>
        public IEnumerable<EditProperty> AllParents
        {
            get
            {
                if (_parent != null)
                {
                    yield return _parent;

                    foreach (var ancestor in _parent.AllParents)
                    {
                        yield return ancestor;
                    }
                }
            }
        }

        /// <summary>
        /// For the same C, B, A chain this yields C, B, A.
        /// </summary>
        public IEnumerable<EditProperty> AllParentsAndSelf
        {
            get
            {
                yield return this;

                foreach (var ancestor in AllParents)
                {
                    yield return ancestor;
                }
            }
        }

        /// <summary>
        /// Matches on Name rather than Id, and it is true even when several children share the
        /// name, a case where TryGetChildFromName returns null.
        /// </summary>
        public bool HasChild(string propertyName)
        {
            return _children.Select(x => x.Name).Contains(propertyName);
        }

        /// <summary>
        /// The lambda body must be a plain member access such as x =&gt; x.Speed. A body wrapped in
        /// a conversion fails the cast. The member name is treated as the child Id, matching the
        /// ids EditPropertySpawner assigns from member names.
        /// </summary>
        public EditProperty GetChild<TObj, TProp>(Expression<Func<TObj, TProp>> lambda)
        {
            var memberExpr = (MemberExpression)lambda.Body;
            var propertyName = memberExpr.Member.Name;
            return GetChildFromId(propertyName);
        }

        /// <summary>
        /// Scans every child and counts matches, so both zero and duplicates give null. For
        /// example, two children named "Speed" give null, not the first of them.
        /// </summary>
        public EditProperty TryGetChildFromName(string propertyName)
        {
            Assert.IsNotNull(propertyName);

            var matches = 0;
            EditProperty result = null;

            for (int i = 0; i < _children.Count; i++)
            {
                if (_children[i].Name == propertyName)
                {
                    result = _children[i];
                    matches++;
                }
            }

            if (matches != 1)
            {
                return null;
            }

            return result;
        }

        public EditProperty GetChildFromName(string propertyName)
        {
            Assert.IsNotNull(propertyName);

            var result = TryGetChildFromName(propertyName);

            Assert.IsNotNull(result, "Could not find property with name '{0}'", propertyName);
            return result;
        }

        /// <summary>
        /// Same uniqueness rule as the name lookup, applied to Id.
        /// </summary>
        public EditProperty TryGetChildFromId(string propertyId)
        {
            Assert.IsNotNull(propertyId);

            var matches = 0;
            EditProperty result = null;

            for (int i = 0; i < _children.Count; i++)
            {
                if (_children[i].Id == propertyId)
                {
                    result = _children[i];
                    matches++;
                }
            }

            if (matches != 1)
            {
                return null;
            }

            return result;
        }

        public EditProperty GetChildFromId(string propertyId)
        {
            Assert.IsNotNull(propertyId);

            var result = TryGetChildFromId(propertyId);

            Assert.IsNotNull(result, "Could not find property with Id '{0}'", propertyId);
            return result;
        }

        public EditProperty GetChildFromType<T>()
        {
            return GetChildFromType(typeof(T));
        }

        /// <summary>
        /// Asserts that exactly one child matches, then returns it.
        /// </summary>
        public EditProperty GetChildFromType(Type type)
        {
            var result = TryGetChildFromType(type);

            Assert.IsNotNull(result, "Could not find unique property with type '{0}'", type.PrettyName());
            return result;
        }

        public EditProperty TryGetChildFromType<T>()
        {
            return TryGetChildFromType(typeof(T));
        }

        /// <summary>
        /// Uses DerivesFromOrEqual, so children whose value type is a subclass also match. Asking
        /// for a base type when two children hold derived types gives null. Every child must have a
        /// non-null Context.
        /// </summary>
        public EditProperty TryGetChildFromType(Type type)
        {
            var matches = 0;
            EditProperty result = null;

            for (int i = 0; i < _children.Count; i++)
            {
                if (_children[i].Context.ValueType.DerivesFromOrEqual(type))
                {
                    result = _children[i];
                    matches++;
                }
            }

            if (matches != 1)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// True for one or more matches; no uniqueness is required here.
        /// </summary>
        public bool HasHintedChild(string variableHint)
        {
            return _children.Any(cur =>
                cur.Hints.Contains(variableHint));
        }

        /// <summary>
        /// Also requires the child's value type to be T or derive from it.
        /// </summary>
        public bool HasHintedChild<T>(string variableHint)
        {
            Assert.IsNotNull(variableHint);

            return _children.Where(cur =>
                cur.Hints.Contains(variableHint) && cur.Context.ValueType.DerivesFromOrEqual<T>()).Any();
        }

        /// <summary>
        /// Returns a new list of every matching child in child order, which is empty when nothing
        /// matches.
        /// </summary>
        public List<EditProperty> GetHintedChildren(string variableHint)
        {
            return _children.Where(cur =>
                cur.Hints.Contains(variableHint)).ToList();
        }

        public EditProperty TryGetHintedChild(string variableHint)
        {
            Assert.IsNotNull(variableHint);

            var matches = 0;
            EditProperty result = null;

            for (int i = 0; i < _children.Count; i++)
            {
                if (_children[i].Hints.Contains(variableHint))
                {
                    result = _children[i];
                    matches++;
                }
            }

            if (matches != 1)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Compares value types exactly, unlike HasHintedChild&lt;T&gt;, so a child holding a
        /// subclass of T does not match.
        /// </summary>
        public EditProperty TryGetHintedChild<T>(string variableHint)
        {
            Assert.IsNotNull(variableHint);

            var matches = 0;
            EditProperty result = null;

            for (int i = 0; i < _children.Count; i++)
            {
                if (_children[i].Hints.Contains(variableHint)
                    && _children[i].Context.ValueType == typeof(T))
                {
                    result = _children[i];
                    matches++;
                }
            }

            if (matches != 1)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Type membership is exact, and allowedTypes is enumerated again for each child that has
        /// the hint.
        /// </summary>
        public EditProperty TryGetHintedChild(string variableHint, IEnumerable<Type> allowedTypes)
        {
            Assert.IsNotNull(variableHint);

            var matches = 0;
            EditProperty result = null;

            for (int i = 0; i < _children.Count; i++)
            {
                if (_children[i].Hints.Contains(variableHint)
                    && allowedTypes.Contains(_children[i].Context.ValueType))
                {
                    result = _children[i];
                    matches++;
                }
            }

            if (matches != 1)
            {
                return null;
            }

            return result;
        }

        public EditProperty GetHintedChild(string variableHint)
        {
            var result = TryGetHintedChild(variableHint);
            Assert.IsNotNull(result, "Could not find property that contains hint '{0}'", variableHint);
            return result;
        }

        /// <summary>
        /// A string stored under the hint name on primaryProperty picks the child by Id and
        /// overrides the hint search. For example, a primary hint "Target" = "speedId" resolves to
        /// GetChildFromId("speedId"); without that value the unique hinted child is used.
        /// </summary>
        public EditProperty GetHintedChild(EditProperty primaryProperty, string variableHint)
        {
            Assert.IsNotNull(variableHint);

            if (primaryProperty != null)
            {
                var primaryHintValue = primaryProperty.Hints.TryGet<string>(variableHint);

                if (primaryHintValue != null)
                {
                    return GetChildFromId(primaryHintValue);
                }
            }

            return GetHintedChild(variableHint);
        }

        /// <summary>
        /// Only the fallback path returns null on failure; a primary hint value that names no child
        /// still goes through the asserting GetChildFromId.
        /// </summary>
        public EditProperty TryGetHintedChild(EditProperty primaryProperty, string variableHint)
        {
            Assert.IsNotNull(variableHint);

            // Try get primary property value
            // Then try look at sibling properties to find the one that matches "variableName" within parent
            if (primaryProperty != null)
            {
                var primaryHintValue = primaryProperty.Hints.TryGet<string>(variableHint);
                if (primaryHintValue != null)
                {
                    return GetChildFromId(primaryHintValue);
                }
            }

            return TryGetHintedChild(variableHint);
        }

        /// <summary>
        /// Iterates backwards because each child's Dispose removes it from _children through
        /// OnDespawned; going forwards would skip entries.
        /// </summary>
        public void DespawnChildren()
        {
            for (int i = _children.Count-1; i >= 0; i--)
            {
                _children[i].Dispose();
            }

            Assert.That(_children.Count == 0);
        }

        /// <summary>
        /// The caller must have spawned prop with this node as its parent; this method only records
        /// the link on the parent side.
        /// </summary>
        public void AddChild(EditProperty prop)
        {
            Assert.That(!_children.Contains(prop));
            Assert.IsEqual(prop._parent, this);
            _children.Add(prop);
        }

        /// <summary>
        /// Confirms the child is present, then disposes it. Child.OnDespawned removes the child
        /// from this list.
        /// </summary>
        public void DespawnChild(EditProperty prop)
        {
            Assert.That(_children.Contains(prop));
            prop.Dispose();
        }

        /// <summary>
        /// The null-value check runs before CanGetValue, so a context whose Value is null reports
        /// "= null" even when it spans several values.
        /// </summary>
        public override string ToString()
        {
            if (_context == null)
            {
                return _name + " (no context)";
            }

            if (_context.Value == null)
            {
                return _name + " = null";
            }

            if (!_context.CanGetValue)
            {
                return _name + " (multiple values)";
            }

            return _name + " = " + _context.Value.ToString();
        }

        /// <summary>
        /// Bridges the generic memory pool hooks to EditProperty. Spawn arguments arrive in the
        /// order parent, id, name, context.
        /// </summary>
        public class Pool : MemoryPool<EditProperty, string, string, IEditContext, EditProperty>
        {
            protected override void OnDespawned(EditProperty item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(
                EditProperty parent, string id, string name, IEditContext context, EditProperty item)
            {
                item.OnSpawned(parent, id, name, context);
            }
        }
    }
}
