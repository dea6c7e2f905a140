/*
 * Lets a coroutine wait for a Zenject signal. It subscribes a callback that sets a captured flag,
 * yields null until the flag is set, then unsubscribes.
 */
using System;
using System.Collections;

namespace ModestTree
{
    public static class SignalExtensionsUtil
    {
        public static IEnumerator WaitUntilFired<TDerived>(
            this Zenject.Signal<TDerived> signal)
            where TDerived : Zenject.Signal<TDerived>
        {
            bool hasFired = false;

            Action callback = () =>
            {
                hasFired = true;
            };

            signal += callback;

            while (!hasFired)
            {
                yield return null;
            }

            signal -= callback;
        }
    }
}
