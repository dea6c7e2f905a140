/*
 * A name and value pair with an optional target object, reused through a static pool instead of
 * being newly allocated. The Pool.Spawn overloads pass target, name and value to OnSpawned, which
 * fills a recycled instance, and Despawn runs OnDespawned, which sets all three back to null.
 */
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public class EditHint
    {
        public object Target
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public object Value
        {
            get;
            private set;
        }

        public override string ToString()
        {
            // A null value prints as the text "null", for example "Revert: null".
            return "{0}: {1}".Fmt(Name, Value == null ? "null" : Value.ToString());
        }

        static void OnSpawned(string target, string name, object value, EditHint that)
        {
            that.Target = target;
            that.Name = name;
            that.Value = value;
        }

        static void OnDespawned(EditHint that)
        {
            that.Target = null;
            that.Name = null;
            that.Value = null;
        }

        public static class Pool
        {
            static readonly StaticMemoryPool<string, string, object, EditHint> _pool =
                new StaticMemoryPool<string, string, object, EditHint>(
                    EditHint.OnSpawned, EditHint.OnDespawned);

            public static EditHint Spawn(string name)
            {
                return _pool.Spawn(null, name, null);
            }

            public static EditHint Spawn(string name, object value)
            {
                return _pool.Spawn(null, name, value);
            }

            public static EditHint Spawn(string name, object value, string target)
            {
                // The pool takes arguments in OnSpawned's order (target, name, value), while this
                // overload takes the target last.
                return _pool.Spawn(target, name, value);
            }

            public static void Despawn(EditHint hint)
            {
                _pool.Despawn(hint);
            }
        }
    }
}
