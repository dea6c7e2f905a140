using System.Collections.Generic;
using System.Linq;

namespace ModestTree.Util
{
    /// <summary>
    /// Reactive dictionary whose changes are undoable: a command keeps the pairs before its first
    /// change and after its commit; undo and redo put those pairs back through the dictionary's own
    /// removes and sets, so its streams tell of each pair that goes or comes.
    /// </summary>
    public class UndoableDictionary<TKey, TValue> : RxDictionary<TKey, TValue>, IUndoableInternal
    {
        readonly UndoManager _manager;

        public UndoableDictionary(UndoManager manager)
        {
            _manager = manager;
        }

        public override TValue this[TKey key]
        {
            get { return base[key]; }
            set
            {
                Mark();
                base[key] = value;
            }
        }

        public override void Add(TKey key, TValue value)
        {
            Mark();
            base.Add(key, value);
        }

        public override bool Remove(TKey key)
        {
            Mark();
            return base.Remove(key);
        }

        public override void Clear()
        {
            Mark();
            base.Clear();
        }

        void Mark()
        {
            UndoSnapshot.Mark(_manager, this, () => new Dictionary<TKey, TValue>(this));
        }

        void IUndoableInternal.OnCommit(object change)
        {
            ((Change<Dictionary<TKey, TValue>>)change).NewState = new Dictionary<TKey, TValue>(this);
        }

        void IUndoableInternal.OnUndo(object change)
        {
            Restore(((Change<Dictionary<TKey, TValue>>)change).OldState);
        }

        void IUndoableInternal.OnRedo(object change)
        {
            Restore(((Change<Dictionary<TKey, TValue>>)change).NewState);
        }

        void Restore(Dictionary<TKey, TValue> pairs)
        {
            foreach (var pair in this.Where(x => !pairs.ContainsKey(x.Key)).ToList())
            {
                base.Remove(pair.Key);
            }

            foreach (var pair in pairs.Where(x => !Contains(x)))
            {
                base[pair.Key] = pair.Value;
            }
        }
    }
}
