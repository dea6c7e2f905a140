// Part of the DI container replacement: a factory whose Create spawns from a static memory pool.
namespace Zenject
{
    public class PoolWrapperFactory<TParam1, TValue> : IFactory<TParam1, TValue>
        where TValue : class, new()
    {
        readonly StaticMemoryPool<TParam1, TValue> _pool;

        public PoolWrapperFactory(StaticMemoryPool<TParam1, TValue> pool)
        {
            _pool = pool;
        }

        public TValue Create(TParam1 param1)
        {
            return _pool.Spawn(param1);
        }
    }
}
