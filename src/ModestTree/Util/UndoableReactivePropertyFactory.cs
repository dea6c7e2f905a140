/*
 * Implements IReactivePropertyFactory by passing each requested initial value to an
 * UndoableFactory and returning the property it creates.
 */
using UniRx;

namespace ModestTree.Util
{
    public class UndoableReactivePropertyFactory : IReactivePropertyFactory
    {
        readonly UndoableFactory _undoFactory;

        public UndoableReactivePropertyFactory(UndoableFactory undoFactory)
        {
            _undoFactory = undoFactory;
        }

        public IReactiveProperty<T> Create<T>(T initialValue)
        {
            return _undoFactory.Create<T>(initialValue);
        }
    }
}
