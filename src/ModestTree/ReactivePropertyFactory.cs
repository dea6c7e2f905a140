/*
 * Implements IReactivePropertyFactory by returning a new UniRx ReactiveProperty seeded with the
 * given value.
 */
using UniRx;

namespace ModestTree
{
    public class ReactivePropertyFactory : IReactivePropertyFactory
    {
        public IReactiveProperty<T> Create<T>(T initialValue)
        {
            return new ReactiveProperty<T>(initialValue);
        }
    }
}
