/*
 * Caches IUiFactory instances per key in two separate dictionaries, one for layouts and one for
 * themes. The two-argument getters build the key as name@part, so layout "wide" with part "button"
 * gives "wide@button"; the one-argument getters use the key as given. On a cache miss, a
 * UiFactoryExternal is created from the lower-cased key and the shared UiBuilder and then stored,
 * so later calls with the same key return that same instance.
 */
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class UiTemplateFactory
	{
		readonly UiBuilder _uiBuilder;
		readonly Dictionary<string, IUiFactory> _layoutFactories = new Dictionary<string, IUiFactory>();
		readonly Dictionary<string, IUiFactory> _themeFactories = new Dictionary<string, IUiFactory>();

		[Inject]
		public UiTemplateFactory(UiBuilder uiBuilder)
		{
			_uiBuilder = uiBuilder;
		}

		public IUiFactory GetLayoutFactory(string part, string layout)
		{
			IUiFactory factory;
			// Cache keys keep their case, so "Wide@button" and "wide@button" get separate entries,
			// although both are built from the same lower-cased key.
			string key = layout + "@" + part;
			if (!_layoutFactories.TryGetValue(key, out factory))
			{
				factory = GetFactoryInternal(key);
				Assert.IsNotNull(factory, "Cannot create universal button factory with key: {0}".Fmt(key));
				_layoutFactories.Add(key, factory);
			}
			return factory;
		}

		public IUiFactory GetThemeFactory(string part, string theme)
		{
			IUiFactory factory;
			string key = theme + "@" + part;
			if (!_themeFactories.TryGetValue(key, out factory))
			{
				factory = GetFactoryInternal(key);
				Assert.IsNotNull(factory, "Cannot create universal button factory with key: {0}".Fmt(key));
				_themeFactories.Add(key, factory);
			}
			return factory;
		}

		public IUiFactory GetLayoutFactory(string key)
		{
			IUiFactory factory;
			if (!_layoutFactories.TryGetValue(key, out factory))
			{
				factory = GetFactoryInternal(key);
				Assert.IsNotNull(factory, "Cannot create universal button factory with key: {0}".Fmt(key));
				_layoutFactories.Add(key, factory);
			}
			return factory;
		}

		public IUiFactory GetThemeFactory(string key)
		{
			IUiFactory factory;
			if (!_themeFactories.TryGetValue(key, out factory))
			{
				factory = GetFactoryInternal(key);
				Assert.IsNotNull(factory, "Cannot create universal button factory with key: {0}".Fmt(key));
				_themeFactories.Add(key, factory);
			}
			return factory;
		}

		IUiFactory GetFactoryInternal(string key)
		{
			return new UiFactoryExternal(key.ToLower(), _uiBuilder);
		}
	}
}
