/*
 * Wraps a pooled IEditContext as a typed value. Reads go through GetValue<T>, so they return the
 * context's DefaultValue when the context can't be read or holds null, and writes assign the
 * context's Value directly. Despawning releases the reference but does not dispose the context.
 */
using ModestTree;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ContextWrapper<T>
    {
        public static readonly StaticMemoryPool<IEditContext, ContextWrapper<T>> Pool =
            new StaticMemoryPool<IEditContext, ContextWrapper<T>>(OnSpawned, OnDespawned);

        IEditContext _context;

        public T Value
        {
            get
            {
                return _context.GetValue<T>();
            }
            set
            {
                _context.Value = value;
            }
        }

        public IEditContext Context
        {
            get
            {
                return _context;
            }
        }

        public void Despawn()
        {
            Pool.Despawn(this);
        }

        static void OnDespawned(ContextWrapper<T> that)
        {
            that._context = null;
        }

        static void OnSpawned(IEditContext context, ContextWrapper<T> that)
        {
            // This fails if the wrapper is spawned again without first being despawned.
            Assert.IsNull(that._context);
            that._context = context;
        }
    }
}
