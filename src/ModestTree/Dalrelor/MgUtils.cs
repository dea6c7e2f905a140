/*
 * Copies references between runtime fields and serialized Unity object fields around
 * serialization, and fills reusable event argument objects from uGUI event data. The list
 * overloads pass each element through the single-field overloads, so all type checks and null
 * handling happen per item. The event setters share one path: each calls Reset on the args first
 * and then sets the target and raw data, and the scroll and drag setters build on the pointer
 * setter.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor.Unity;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    public static class MgUtils
    {
        /// <summary>
        /// Always replaces serializedField with a new list, even when runtimeField is null, in
        /// which case the new list stays empty. A null item becomes a null entry, and an item that
        /// is not a TSerialized throws.
        /// </summary>
        public static void SyncOnBeforeSerialize<TSerialized, TRuntime>(
            ref List<TSerialized> serializedField, ref List<TRuntime> runtimeField)
            where TSerialized : UnityEngine.Object
            where TRuntime : class
        {
            serializedField = new List<TSerialized>();

            if (runtimeField != null)
            {
                foreach (var item in runtimeField)
                {
                    // A foreach variable cannot be passed by ref, so each item is copied into
                    // locals first.
                    TSerialized serializedFieldItem = default(TSerialized);
                    TRuntime temp = item;
                    SyncOnBeforeSerialize(ref serializedFieldItem, ref temp);
                    serializedField.Add(serializedFieldItem);
                }
            }
        }

        /// <summary>
        /// Always replaces runtimeField with a new list. The local temp starts as null, so a null
        /// or rejected serialized item leaves a null entry and the indices of the two lists stay
        /// aligned.
        /// </summary>
        public static void SyncOnAfterSerialize<TSerialized, TRuntime>(
            ref List<TSerialized> serializedField, ref List<TRuntime> runtimeField)
            where TSerialized : UnityEngine.Object
            where TRuntime : class
        {
            runtimeField = new List<TRuntime>();

            if (serializedField != null)
            {
                foreach (var item in serializedField)
                {
                    TSerialized serializedFieldItem = item;
                    TRuntime temp = default(TRuntime);
                    SyncOnAfterDeserialize(ref serializedFieldItem, ref temp);
                    runtimeField.Add(temp);
                }
            }
        }

        public static void SyncOnBeforeSerialize<TSerialized, TRuntime>(
            ref TSerialized serializedField, ref TRuntime runtimeField)
            where TSerialized : class
            where TRuntime : class
        {
            // A null runtime value clears the serialized field instead of failing the cast below.
            if (runtimeField == null)
            {
                serializedField = null;
                return;
            }

            // Uses an `as` cast, so an object of the wrong type yields null and then throws.
            serializedField = runtimeField as TSerialized;

            if (serializedField == null)
            {
                throw Assert.CreateException(
                    "Unexpected object type '{0}' when trying to serialize field with type '{1}'",
                    runtimeField.GetType().Name, typeof(UnityEngine.Object).Name);
            }
        }

        public static void SyncOnAfterDeserialize<TSerialized, TRuntime>(
            ref TSerialized serializedField, ref TRuntime runtimeField)
            where TSerialized : class
            where TRuntime : class
        {
            // Returns without assigning, so runtimeField keeps whatever value it had before.
            if (serializedField == null)
            {
                return;
            }

            // Destroyed Unity objects are not valid
            {
                var as_unity_obj = serializedField as UnityEngine.Object;
                if (as_unity_obj != null && !as_unity_obj)
                {
                    return;
                }
            }

            // A type mismatch yields null here and is reported by the exception below.
            runtimeField = serializedField as TRuntime;

            if (runtimeField == null)
            {
                throw Assert.CreateException(
                    "Unexpected object type '{0}' when trying to deserialize field with type '{1}'",
                    serializedField.GetType().Name, typeof(TRuntime).Name);
            }
        }

        /// <summary>
        /// Returns false for a null object or one that is inactive, either on its own or through
        /// any inactive ancestor in the hierarchy.
        /// </summary>
        public static bool IsEventTargetValid(GameObject eventTarget)
        {
            if (eventTarget == null || !eventTarget.activeInHierarchy)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a new press args object on each call, taking the target, raw event data and key
        /// modifiers from the click args.
        /// </summary>
        public static IMgControlPressArgs MakeControlPressArgs(IMgPointerClickArgs sourceArgs)
        {
            var args = new MgControlPressArgs();
            SetControlEventArgs(args, sourceArgs);
            return args;
        }

        public static void SetControlEventArgs<TArgs>(TArgs args, IMgPointerEventArgs sourceArgs)
            where TArgs : MgControlEventArgs
        {
            // An explicit cast, so args that are not MgPointerEventArgs throw
            // InvalidCastException.
            var sourceArgsImpl = (MgPointerEventArgs)sourceArgs;
            args.Reset();
            args.SetEventTarget(sourceArgsImpl.TargetComponent);
            args.RawEventData = sourceArgsImpl.RawEventData;
            args.KeyMods = sourceArgsImpl.KeyMods;
        }

        public static void SetPointerEventArgs<TArgs>(
            TArgs args, GameObject eventTarget, IPointerEventData eventData)
            where TArgs : MgPointerEventArgs
        {
            // Callers must check the target first; the code below reads eventTarget.transform
            // directly.
            Assert.That(IsEventTargetValid(eventTarget));

            var eventTargetTransform = eventTarget.transform;

            args.Reset();
            args.SetEventTarget(eventTargetTransform);
            // This cast throws if the event data is not a BaseEventData.
            args.RawEventData = (BaseEventData)eventData;
            args.PointerScreenPosition = eventData.position;
            args.Button = eventData.button.ToMgui();
            // True only when clickCount is exactly 2; a triple click with count 3 gives false.
            args.IsDoubleClick = eventData.clickCount == 2;
            // Key modifiers come only from ExtendedPointerEventData; any other event data gets the
            // default with no modifiers.
            args.KeyMods = (eventData as ExtendedPointerEventData)?.keyMods ?? default(MgKeyModifiers);
        }

        public static void SetFocusEventArgs<TArgs>(
            TArgs args, Component eventTarget, BaseEventData eventData)
            where TArgs : MgFocusEventArgs
        {
            Assert.That(IsEventTargetValid(eventTarget.gameObject));

            args.Reset();
            args.SetEventTarget(eventTarget);
            args.RawEventData = eventData;
            // Focus events carry no key modifiers, so this is always the default.
            args.KeyMods = default(MgKeyModifiers);
        }

        public static void SetScrollEventArgs<TArgs>(
            TArgs args, GameObject eventTarget, IPointerEventData eventData)
            where TArgs : MgScrollEventArgs
        {
            SetPointerEventArgs(args, eventTarget, eventData);
            // Assigned after the pointer setter runs, because that setter starts by calling
            // args.Reset().
            args.ScrollDelta = eventData.scrollDelta;
        }

        public static void SetDragEventArgs<TArgs>(
            TArgs args, GameObject dragTarget, GameObject eventTarget, IPointerEventData eventData)
            where TArgs : MgDragEventArgs
        {
            // ReferenceEquals bypasses Unity's overloaded equality, so a source or target that is
            // destroyed but still referenced is still passed to TryGetControl or TryGetElement.
            // Only a true null reference gives null.
            var dragSource = eventData.GetDragSource();
            SetPointerEventArgs(args, eventTarget, eventData);
            args.DragSource = ReferenceEquals(dragSource, null) ? null : dragSource.TryGetControl();
            args.DragTarget = ReferenceEquals(dragTarget, null) ? null : dragTarget.TryGetElement();
        }
    }
}
