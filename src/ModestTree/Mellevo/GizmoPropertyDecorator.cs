/*
 * Pooled decorator that attaches the shared 3D gizmo facade to one edit property. The pool first
 * spawns it with the property, then calls SecondaryOnSpawned with the built input args, which
 * spawns the facade. Each Update ticks the facade. On despawn the facade is despawned and the args
 * are disposed, which releases the context wrappers collected into them.
 */
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class GizmoPropertyDecorator : IEditPropertyDecorator
    {
        /// <summary>
        /// The facade is resolved lazily and asserted unspawned before use, so only one decorator
        /// at a time can have it spawned.
        /// </summary>
        readonly LazyInject<Gizmos3dFacade> _facade;
        readonly GizmoPropertyDecoratorPool _pool;

        EditProperty _property;
        Gizmo3dInputArgs _args;

        public GizmoPropertyDecorator(
            GizmoPropertyDecoratorPool pool,
            LazyInject<Gizmos3dFacade> facade)
        {
            _facade = facade;
            _pool = pool;

            SetDefaults();
        }

        public EditProperty EditProperty
        {
            get
            {
                return _property;
            }
        }

        void SetDefaults()
        {
            _property = null;
            _args = null;
        }

        public void Initialize()
        {
        }

        public void OnSpawned(EditProperty property, PropertyEditor editor)
        {
            Assert.IsNull(_property);
            _property = property;
        }

        public void SecondaryOnSpawned(
            EditProperty property, PropertyEditor editor, Gizmo3dInputArgs args)
        {
            // This must follow OnSpawned, because the pool calls the two in that order.
            Assert.That(!_facade.Value.IsSpawned);

            _args = args;

            _facade.Value.Spawn(args);

            Assert.That(_facade.Value.IsSpawned);
        }

        public void OnDespawned()
        {
            _facade.Value.Despawn();
            // The args act as the disposable collector for the wrappers, so disposing them
            // releases those wrappers.
            _args.Dispose();
            SetDefaults();
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public void Update()
        {
            _facade.Value.Tick();
        }
    }
}
