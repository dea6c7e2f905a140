/*
 * Extension helpers for IMgControlBase. They read and write the interactable flag held by the
 * control's Impl, and pass disposables to that Impl through AddDisposable. They also test whether
 * a control is among the controls MgInputManager reports as focused.
 */
using System;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public static class IMgControlBaseExtensions
    {
        public static bool IsInteractable(this IMgControlBase source)
        {
            return source.Impl.IsInteractable;
        }

        public static void SetInteractable(this IMgControlBase source, bool value)
        {
            source.Impl.IsInteractable = value;
        }

        /// <summary>
        /// Returns the same disposable it was given, so the call can close a fluent chain such as
        /// Subscribe(...).AddTo(control).
        /// </summary>
        public static T AddTo<T>(this T disposable, IMgControlBase container) where T : IDisposable
        {
            container.Impl.AddDisposable(disposable);
            return disposable;
        }

        public static bool HasFocus(this IMgControlBase source)
        {
            // A null source returns false at once, without querying MgInputManager.
            if (source == null)
            {
                return false;
            }

            // Each focused control is compared by reference with the interface == operator, so
            // only the same instance counts as focused.
            foreach (var focusedTree in MgInputManager.Instance.GetFocusedControls())
            {
                if (focusedTree == source)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
