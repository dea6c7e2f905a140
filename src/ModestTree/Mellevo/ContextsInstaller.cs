/*
 * Registers a single shared ContextSpawner with the Zenject container, plus one memory pool per
 * context type, so that each kind of edit context can be spawned from its own pool and returned to
 * it.
 */
using System;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Binds the context spawner as a single instance and gives each context type its own memory
    /// pool.
    /// </summary>
    public class ContextsInstaller : Installer<ContextsInstaller>
    {
        public override void InstallBindings()
        {
            // AsSingle makes every resolve of ContextSpawner within this container return the same
            // instance.
            Container.Bind<ContextSpawner>().AsSingle();

            // Each binding pairs a context type with the Pool class nested in it, so that pool can
            // be injected wherever that context type is spawned.
            Container.BindMemoryPool<NullableConverterContext, NullableConverterContext.Pool>();
            Container.BindMemoryPool<AggregateContext, AggregateContext.Pool>();
            Container.BindMemoryPool<FieldContext, FieldContext.Pool>();
            Container.BindMemoryPool<PropertyContext, PropertyContext.Pool>();
            Container.BindMemoryPool<UndoableContext, UndoableContext.Pool>();
            Container.BindMemoryPool<UndoableListContext, UndoableListContext.Pool>();
            Container.BindMemoryPool<FallbackContext, FallbackContext.Pool>();
            Container.BindMemoryPool<FallbackContextWrapper, FallbackContextWrapper.Pool>();
            Container.BindMemoryPool<ValueContext, ValueContext.Pool>();
            Container.BindMemoryPool<ListIndexContext, ListIndexContext.Pool>();
        }
    }
}
