using System;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// A list taken from the shared list pool for the length of a using block; it is given back
    /// (and emptied) when disposed.
    /// </summary>
    public sealed class DisposableListPoolObject<T> : IDisposable
    {
        public DisposableListPoolObject()
        {
            List = ListPool<T>.Instance.Spawn();
        }

        public List<T> List { get; private set; }

        public void Dispose()
        {
            if (List != null)
            {
                ListPool<T>.Instance.Despawn(List);
                List = null;
            }
        }
    }
}
