/*
 * Keeps stacks of reusable UI object registries keyed by a factory's Key, or by the factory itself
 * when it has none. The first request for a key stores a definition registry and pushes that same
 * instance onto the key's stack, so the definition is also the first instance handed out.
 * AllocPool pops or creates an instance and activates it, FreePool deactivates it and pushes it
 * back, and Initialize adds one spare per preloaded key.
 */
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class PropertyPoolManager : IInitializable
    {
        /// <summary>
        /// The first registry created for each lookup key, which FreePool uses to check that a
        /// returned registry has the same RootKeyPair.
        /// </summary>
        readonly Dictionary<object, UiObjectRegistry> _uiDefinitions = new Dictionary<object, UiObjectRegistry>();
        readonly AutoCreateDictionary<object, Stack<UiObjectRegistry>> _uiPools = new AutoCreateDictionary<object, Stack<UiObjectRegistry>>();

        readonly PropertyTabView _tabView;
        readonly UiBuilder _uiBuilder;
        readonly DiContainer _instantiator;
        readonly List<string> _preloadedKeys;

        public PropertyPoolManager(
            DiContainer instantiator,
            [InjectOptional] List<string> preloadedKeys,
            UiBuilder uiBuilder, PropertyTabView tabView)
        {
            _tabView = tabView;
            _uiBuilder = uiBuilder;
            _instantiator = instantiator;
            _preloadedKeys = preloadedKeys ?? new List<string>();
        }

        public void Initialize()
        {
            // Warms the pool with one spare instance per preloaded key. The constructor takes the
            // list as optional and substitutes an empty list when it is not bound.
            foreach (var key in _preloadedKeys)
            {
                GetPoolDefinition(key);

                _uiPools[key].Push(CreateContent(key));
            }
        }

        public UiObjectRegistry GetPoolDefinition(IUiFactory factory)
        {
            UiObjectRegistry definition;

            if (!_uiDefinitions.TryGetValue(GetLookupKey(factory), out definition))
            {
                definition = CreateContent(factory);
                _uiDefinitions.Add(GetLookupKey(factory), definition);

                _uiPools[GetLookupKey(factory)].Push(definition);
            }

            return definition;
        }

        UiObjectRegistry GetPoolDefinition(string key)
        {
            UiObjectRegistry definition;

            if (!_uiDefinitions.TryGetValue(key, out definition))
            {
                definition = CreateContent(key);
                _uiDefinitions.Add(key, definition);

                _uiPools[key].Push(definition);
            }

            return definition;
        }

        /// <summary>
        /// Factories without a Key each get their own pool, because the factory object itself
        /// becomes the dictionary key.
        /// </summary>
        object GetLookupKey(IUiFactory factory)
        {
            if (factory.Key != null)
            {
                return factory.Key;
            }

            return factory;
        }

        public UiObjectRegistry AllocPool(IUiFactory factory)
        {
            GetPoolDefinition(factory);

            var pool = _uiPools[GetLookupKey(factory)];

            UiObjectRegistry ui;

            // An empty stack, meaning every instance is in use, grows the pool by one new instance
            // instead of failing.
            if (pool.Count > 0)
            {
                ui = pool.Pop();
            }
            else
            {
                ui = CreateContent(factory);
            }

            // The root is renamed from its RootKeyPair here and in FreePool and its active state
            // is toggled, so free instances sit hidden on the stack.
            ui.Root.name = ui.RootKeyPair.ToString();
            ui.Root.SetActive(true);
            return ui;
        }

        UiObjectRegistry CreateContent(IUiFactory factory)
        {
            throw Assert.CreateException("TODO");
        }

        UiObjectRegistry CreateContent(string key)
        {
            throw Assert.CreateException("TODO");
        }

        public void FreePool(IUiFactory factory, UiObjectRegistry ui)
        {
            Assert.IsEqual(_uiDefinitions[GetLookupKey(factory)].RootKeyPair, ui.RootKeyPair);

            ui.Root.name = ui.RootKeyPair.ToString();
            ui.Root.SetActive(false);
            _uiPools[GetLookupKey(factory)].Push(ui);
        }
    }
}
