/*
 * Binds Transform to a new GameObject with the given name, parented under the transform resolved
 * by id "MemoryPoolInactiveRoot" and cached so every resolution shares it; the returned binder
 * allows further conditions.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public static class MellevoCommonContainerExtensions
    {
        public static ArgConditionCopyNonLazyBinder BindMemoryPoolInactiveRoot(
                this DiContainer container, string gameObjectName)
        {
            return container.Bind<Transform>()
                .FromNewComponentOnNewGameObject(gameObjectName)
                .UnderTransform(ctx => ctx.Container.ResolveId<Transform>("MemoryPoolInactiveRoot"))
                    .AsCached();
        }
    }
}
