/*
 * Wraps one event target, a component with an optional raycast hit, and keeps an ordered chain of
 * them for bubbling, reused through a Zenject memory pool. Every Spawn factory except the control
 * overload passes its component through TryGetEventTarget, so the stored component can differ from
 * the one given. The chain matches targets by GameObject reference, and a default EventTarget
 * counts as "not found". Chains are cleared when despawned and asserted empty when spawned, so a
 * pooled chain always starts empty.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// Reference to event target gameobject with an associated Raycast hit (if any)
    public readonly struct EventTarget
    {
        /// <summary>
        /// Null for targets built from a component or control alone; only the GameObject overload
        /// of Spawn carries a hit.
        /// </summary>
        readonly MgRaycastHit _hit;// May be null
        readonly Component _eventTarget;

        public MgRaycastHit Hit         => _hit;
        /// <summary>
        /// Unity's overloaded != means a destroyed component also yields null here.
        /// </summary>
        public GameObject gameObject    => _eventTarget != null ? _eventTarget.gameObject : null;
        public Component Component      => _eventTarget;
        public IMgControlBase Control   => _eventTarget as IMgControlBase;
        /// <summary>
        /// default(EventTarget) has both fields null and so is invalid; Find returns default on no
        /// match, and Contains relies on that.
        /// </summary>
        public bool IsValid             => _eventTarget != null || _hit != null;

        /// <summary>
        /// Private, so instances come only from the Spawn factories or default.
        /// </summary>
        EventTarget(Component eventTarget, MgRaycastHit hit) { _eventTarget = eventTarget; _hit = hit; }

        public static EventTarget Spawn(Component component)
        {
            return new EventTarget(component.TryGetEventTarget(), null);
        }
        public static EventTarget Spawn(IMgControlBase control)
        {
            // The control is cast straight to Component without TryGetEventTarget; a control that
            // is not a Component throws InvalidCastException here.
            return new EventTarget((Component)control, null);
        }

        public static EventTarget Spawn(GameObject gameObject, MgRaycastHit hit)
        {
            // The hit's own component is used only when the hit lies on this same GameObject; for
            // an ancestor of the hit object, or with no hit, the transform is used. Either way
            // TryGetEventTarget never gets null, and the hit is kept.
            var hitComponent = hit?.gameObject == gameObject ? hit?.HitComponent : null;
            if (hitComponent == null)
                hitComponent = gameObject.transform;
            return new EventTarget(hitComponent.TryGetEventTarget(), hit);
        }

        public override string ToString()
        {
            return $"{GetType().Name}: {gameObject?.ToString() ?? "<null>"}";
        }
    }

    public class EventBubbleChain : IList<EventTarget>
    {
        /// <summary>
        /// One shared instance; anything added to it is seen by every user of Empty.
        /// </summary>
        public static readonly EventBubbleChain Empty = new();

        readonly List<EventTarget> _list = new List<EventTarget>();

        public EventTarget this[int index]
        {
            get { return _list[index]; }
            set { _list[index] = value; }
        }

        public int Count => _list.Count;
        public bool IsReadOnly => false;

        public void Add(EventTarget item)   => _list.Add(item);
        public void Clear()                 => _list.Clear();

        public bool Contains(EventTarget item)                  => _list.Contains(item);
        public void CopyTo(EventTarget[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);

        /// <summary>Copies to dest, *replacing* previous content</summary>
        public void CopyTo(EventBubbleChain dest) { CopyTo(this, dest); }

        /// <summary>Copies from source, *replacing* previous content</summary>
        public void CopyFrom(EventBubbleChain source) { CopyTo(source, this); }

        public IEnumerator<EventTarget> GetEnumerator() => _list.GetEnumerator();
        public int IndexOf(EventTarget item)            => _list.IndexOf(item);
        public void Insert(int index, EventTarget item) => _list.Insert(index, item);
        public bool Remove(EventTarget item)            => _list.Remove(item);
        public void RemoveAt(int index)                 => _list.RemoveAt(index);

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _list.GetEnumerator();

        public bool Contains(GameObject target) => Find(target).IsValid;
        public EventTarget Find(GameObject target)
        {
            if (target is null)
                return default;
            // First entry whose GameObject is the same reference wins; later duplicates are
            // ignored.
            return _list.FirstOrDefault(x => ReferenceEquals(x.gameObject, target));
        }

        static void CopyTo(EventBubbleChain source, EventBubbleChain dest)
        {
            Assert.IsNotNull(source);
            Assert.IsNotNull(dest);
            // Destination is cleared first, so copying a chain onto itself leaves it empty.
            dest._list.Clear();
            dest._list.AddRange(source._list);
        }
        
        public class Pool : Zenject.MemoryPool<EventBubbleChain>
        {
            protected override void OnSpawned(EventBubbleChain item)
            {
                base.OnSpawned(item);
                // Holds because OnDespawned clears every chain returned to the pool.
                Assert.IsEmpty(item);
            }
            protected override void OnDespawned(EventBubbleChain item)
            {
                base.OnDespawned(item);
                item.Clear();
            }
        }
    }
}
