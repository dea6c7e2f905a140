/*
 * Waits, as a coroutine, until a Zenject signal fires by attaching a callback that sets a local
 * flag, then removes the callback.
 */
using System.Collections;
using Zenject;

namespace ModestTree
{
    public static class SignalExtensionsUtil
    {
        public static IEnumerator WaitUntilFired<TDerived>(this Signal<TDerived> signal) where TDerived : Signal<TDerived>
        {
            bool hasFired = false;
            System.Action callback = delegate
            {
                hasFired = true;
            };
            signal += callback;
            while (!hasFired)
            {
                // Yielding null lets the coroutine runner resume the loop on a later step, and the
                // flag is checked again each time.
                yield return null;
            }
            signal -= callback;
        }
    }
}
