/*
 * Registers the property edit context services with the Zenject container: one shared
 * ContextSpawner, plus a memory pool for each of eleven context types, each bound to that type's
 * nested Pool class.
 */
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class ContextsInstaller : Installer<ContextsInstaller>
    {
        public override void InstallBindings()
        {
            // AsSingle makes every request for ContextSpawner from this container resolve to the
            // same instance.
            Container.Bind<ContextSpawner>().AsSingle();

            Container.BindMemoryPool<NullableConverterContext, NullableConverterContext.Pool>();

            Container.BindMemoryPool<AggregateContext, AggregateContext.Pool>();

            Container.BindMemoryPool<FieldContext, FieldContext.Pool>();

            Container.BindMemoryPool<PropertyContext, PropertyContext.Pool>();

            Container.BindMemoryPool<UndoableContext, UndoableContext.Pool>();

            Container.BindMemoryPool<UndoableListContext, UndoableListContext.Pool>();

            Container.BindMemoryPool<FallbackContext, FallbackContext.Pool>();

            Container.BindMemoryPool<FallbackContextWrapper, FallbackContextWrapper.Pool>();

            Container.BindMemoryPool<ValueContext, ValueContext.Pool>();

            Container.BindMemoryPool<ListItemContext, ListItemContext.Pool>();

            Container.BindMemoryPool<ArrayItemContext, ArrayItemContext.Pool>();
        }
    }
}
