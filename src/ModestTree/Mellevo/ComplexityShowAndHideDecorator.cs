/*
 * Hides a property's editor row whenever the property's "Complexity" hint is above the user's
 * current complexity mode. Each instance is pooled and bound to one property between OnSpawned and
 * OnDespawned. While bound, it adds a visibility controller to the property and subscribes to mode
 * changes and hint changes. Both subscriptions are sampled by a private tick subject that fires
 * only when Update is called, so several changes between two Update calls cause one recompute.
 * OnDespawned must run before the instance is spawned again, because OnSpawned asserts that all
 * bound state has been cleared.
 */
using System;
using ModestTree;
using UniRx;

namespace ModestTree.Mellevo
{
    public class ComplexityShowAndHideDecorator : IEditPropertyDecorator
    {
        /// <summary>
        /// Supplies the current complexity mode and the stream that fires when that mode changes.
        /// </summary>
        readonly IUserComplexityProvider _complexityModeProvider;
        readonly Pool _pool;

        /// <summary>
        /// The next three fields are null while the instance sits in the pool; OnSpawned asserts
        /// this before setting them.
        /// </summary>
        EditProperty _property;
        PropertyEditor _editor;
        EditProperty.VisibilityController _visibilityController;

        /// <summary>
        /// Holds the two sampled subscriptions so OnDespawned can dispose them together.
        /// </summary>
        readonly DisposeGroup _disposeGroup = new DisposeGroup();
        /// <summary>
        /// Sampler for both subscriptions; it emits only from Update, so a pending change is acted
        /// on at the next Update.
        /// </summary>
        readonly Subject _tickStream = new Subject();

        public ComplexityShowAndHideDecorator(Pool pool, IUserComplexityProvider complexityModeProvider)
        {
            _complexityModeProvider = complexityModeProvider;
            _pool = pool;
        }

        public EditProperty EditProperty
        {
            get
            {
                return _property;
            }
        }

        public void Initialize()
        {
        }

        public void OnSpawned(EditProperty property, PropertyEditor editor)
        {
            Assert.That(_disposeGroup.IsEmpty);
            Assert.IsNull(_property);
            Assert.IsNull(_editor);
            Assert.IsNull(_visibilityController);

            _property = property;
            _editor = editor;

            _visibilityController = property.AddVisibilityController();

            // Update every time which we already do with complexity object manager so just piggy-back off that
            // instead of using another unitytick, which could slow things down
            _complexityModeProvider.ComplexityModeChangeStream
                .Sample(_tickStream).Subscribe(_ => UpdateIsVisible()).AddTo(_disposeGroup);

            property.Hints.HintsChangedStream
                .Sample(_tickStream).Subscribe(_ => UpdateIsVisible()).AddTo(_disposeGroup);

            // Sets visibility immediately, because the sampled subscriptions do nothing until a
            // change arrives and Update is then called.
            UpdateIsVisible();
        }

        public void OnDespawned()
        {
            // Disposes the subscriptions before the controller and property are nulled, so no late
            // sample can call UpdateIsVisible on null fields.
            _disposeGroup.Flush();

            _visibilityController.Despawn();
            _visibilityController = null;

            _property = null;
            _editor = null;
        }

        void UpdateIsVisible()
        {
            // A property with no "Complexity" hint counts as Basic.
            var complexity = _property.Hints.Get(
                "Complexity", UserComplexityMode.Basic);

            // Hidden only when strictly greater, so a hint equal to the current mode stays
            // visible.
            _visibilityController.ForceInvisible = complexity.IsGreaterThan(_complexityModeProvider.ComplexityMode);
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        public void Update()
        {
            _tickStream.OnNext();
        }

        public class Pool : EditPropertyDecoratorPool<ComplexityShowAndHideDecorator>
        {
        }
    }
}
