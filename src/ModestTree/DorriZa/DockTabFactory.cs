/*
 * Builds a lookup from window ids to titles and window factories when constructed, resolving each
 * factory from the container under the same id, and then creates a new window through that factory
 * on each request.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using Zenject;

namespace ModestTree.DorriZa
{
    // Allows you to create new tabs within the tab area
    public class DockTabFactory
    {
        readonly Dictionary<string, WindowInfo> _windows;

        public DockTabFactory(
            List<ValuePair<string, string>> windowInfos, DiContainer container)
        {
            // ToDictionary throws if two entries share an id, so each id may appear only once.
            _windows = windowInfos
                .ToDictionary(x => x.First, x => new WindowInfo()
                {
                    Id = x.First,
                    Title = x.Second,
                    Factory = container.ResolveId<IFactory<IWindow>>(x.First)
                });
        }

        public IEnumerable<string> WindowIds
        {
            get
            {
                return _windows.Keys;
            }
        }

        public string GetTitle(string id)
        {
            // Unlike CreateWindow there is no assertion here, so an unknown id throws the
            // dictionary's KeyNotFoundException.
            return _windows[id].Title;
        }

        public IWindow CreateWindow(string id)
        {
            Assert.That(_windows.ContainsKey(id), "Could not find window with id '{0}'", id);
            return _windows[id].Factory.Create();
        }

        class WindowInfo
        {
            public string Id;
            public string Title;
            public IFactory<IWindow> Factory;
        }
    }
}
