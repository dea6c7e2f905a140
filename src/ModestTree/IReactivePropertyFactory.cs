/*
 * Declares a factory that builds a reactive property holding a given starting value.
 */
using UniRx;

namespace ModestTree
{
    public interface IReactivePropertyFactory
    {
        IReactiveProperty<T> Create<T>(T initialValue);
    }
}
