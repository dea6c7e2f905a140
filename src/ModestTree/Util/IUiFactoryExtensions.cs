/*
 * Adds DespawnView to IUiFactory. It reads the view's registry through its cached [UiTagRegistry]
 * member, despawns that registry with the factory, and then clears the view from it.
 */
using ModestTree;
using UnityEngine;

namespace ModestTree.Util
{
    public static class IUiFactoryExtensions
    {
        // Destroy a view created via uiFactory
        public static void DespawnView(this IUiFactory factory, object view)
        {
            var info = UiViewTypeAnalyzerCache.GetInfo(view.GetType());
            Assert.IsNotNull(info.RegistryMember, "Must have a [UiTagRegistry] member");
            var registry = (UiObjectRegistry)info.RegistryMember.Getter(view);
            factory.Despawn(registry);
            registry.ClearView(view);
        }
    }
}
