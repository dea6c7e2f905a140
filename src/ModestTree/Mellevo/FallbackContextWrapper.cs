/*
 * Pooled context that takes an existing IEditContext and passes every member through to it through
 * ContextWrapperBase. Dispose does nothing, so the wrapper is released, and its sub-context
 * disposed, only when the pool despawns it.
 */
namespace ModestTree.Mellevo
{
    // When a context already exists, this can be used to wrap it with the fallback-matching API
    public class FallbackContextWrapper : ContextWrapperBase
    {
        public class Pool : Zenject.MemoryPool<IEditContext, FallbackContextWrapper>
        {
            protected override void OnDespawned(FallbackContextWrapper item)
            {
                item.OnDespawned();
            }

            protected override void Reinitialize(IEditContext context, FallbackContextWrapper item)
            {
                item.OnSpawned(context);
            }
        }

        public override void OnSpawned(IEditContext context)
        {
            base.OnSpawned(context);
        }

        public override void OnDespawned()
        {
            base.OnDespawned();
        }

        public override void Dispose()
        {
        }
    }
}
