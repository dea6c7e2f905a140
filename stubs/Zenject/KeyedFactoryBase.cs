// Replacement of the DI container the program was written for: KeyedFactoryBase, the base of a
// factory that builds one of several types chosen by a key; installers add the key-type pairs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenject
{
    public abstract class KeyedFactoryBase<TBase, TKey> : IValidatable
    {
        // One key-type pair added by AddBinding.
        public class KeyedType
        {
            public TKey Key;
            public Type Type;
        }

        [Inject]
        readonly DiContainer _container = null;

        [InjectOptional]
        readonly List<KeyedType> _keyedTypes = null;

        protected DiContainer Container
        {
            get { return _container; }
        }

        // The types this factory can build besides the bound ones.
        protected abstract IEnumerable<Type> ProvidedTypes { get; }

        protected Type GetTypeForKey(TKey key)
        {
            var pair = (_keyedTypes ?? new List<KeyedType>()).FirstOrDefault(p => Equals(p.Key, key));
            if (pair == null)
            {
                throw new ZenjectException("No type is bound for key '" + key + "' in factory '" + GetType() + "'");
            }
            return pair.Type;
        }

        public virtual void Validate()
        {
            foreach (var type in ProvidedTypes.Concat((_keyedTypes ?? new List<KeyedType>()).Select(p => p.Type)))
            {
                if (!typeof(TBase).IsAssignableFrom(type))
                {
                    throw new ZenjectException("Type '" + type + "' of factory '" + GetType() + "' does not derive from '" + typeof(TBase) + "'");
                }
            }
        }

        public static void AddBinding<TDerived>(DiContainer container, TKey key)
            where TDerived : TBase
        {
            AddBindingInternal<TDerived>(container, key);
        }

        protected static ConditionCopyNonLazyBinder AddBindingInternal<TDerived>(DiContainer container, TKey key)
            where TDerived : TBase
        {
            return container.BindInstance(new KeyedType { Key = key, Type = typeof(TDerived) });
        }
    }
}
