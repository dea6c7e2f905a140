/*
 * Returns one IUiObjectBuilder per type key. The first request for a key instantiates the key's
 * mapped type through the container and caches it, and later requests return that same instance,
 * so every item of that type shares one builder.
 */
using System;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
    public class UiObjectBuilderFactory : KeyedFactoryBase<IUiObjectBuilder, string>
    {
        readonly Dictionary<string, IUiObjectBuilder> _builders = new Dictionary<string, IUiObjectBuilder>();

        [Inject]
        public UiObjectBuilderFactory()
        {
        }

        protected override IEnumerable<Type> ProvidedTypes
        {
            // No built-in types are supplied here.
            get
            {
                return new Type[]
                {
                };
            }
        }

        public IUiObjectBuilder GetBuilder(string key)
        {
            Assert.IsNotNull(key);

            var builder = _builders.TryGetValue(key);

            if (builder == null)
            {
                // GetTypeForKey resolves the key to a type, and Container injects the instance's
                // dependencies.
                builder = (IUiObjectBuilder)Container.Instantiate(GetTypeForKey(key));
                Assert.IsNotNull(builder);
                _builders.Add(key, builder);
            }

            return builder;
        }

        /// <summary>
        /// Scopes the binding with WhenInjectedInto, so only this factory receives it.
        /// </summary>
        public new static void AddBinding<TBuilder>(
            DiContainer container, string key)
            where TBuilder : IUiObjectBuilder
        {
            KeyedFactoryBase<IUiObjectBuilder, string>.AddBindingInternal<TBuilder>(container, key)
                .WhenInjectedInto<UiObjectBuilderFactory>();
        }
    }
}
