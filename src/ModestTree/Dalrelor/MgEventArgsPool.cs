/*
 * Gives each args type its own static pool, since a generic class's static field exists once per
 * TArgs.
 */
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgEventArgsPool<TArgs> : StaticMemoryPool<TArgs>
        where TArgs : class, IMgEventArgs, new()
    {
        static MgEventArgsPool<TArgs> _instance = new MgEventArgsPool<TArgs>();
        public static MgEventArgsPool<TArgs> Instance => _instance;
    }
}
