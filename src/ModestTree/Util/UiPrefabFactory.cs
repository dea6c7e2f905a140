/*
 * Creates UI views by instantiating one injected prefab through a Zenject DiContainer. The static
 * Create does the work: it instantiates the prefab, then takes the requested view type from the
 * new root object and throws if it is absent. The instance Create passes its stored container and
 * prefab to that static method. Despawn destroys the view's whole GameObject.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiPrefabFactory : IUiPrefabFactory
    {
        readonly DiContainer _container;
        readonly UiView _prefab;

        [Inject]
        public UiPrefabFactory(
            DiContainer container,
            UiView prefab)
        {
            _container = container;
            _prefab = prefab;
        }

        public TView Create<TView>(Transform parent = null)
            where TView : UiView
        {
            // The generic argument must be present on the prefab root, not merely some other
            // UiView subclass.
            return Create<TView>(_container, _prefab, parent);
        }

        public void Despawn<TView>(TView view)
            where TView : UiView
        {
            // Destroys the entire GameObject; Unity defers the actual destruction until the end of
            // the frame.
            Object.Destroy(view.gameObject);
        }

        public static TView Create<TView>(DiContainer container, UiView prefab, Transform parent = null)
            where TView : UiView
        {
            // Instantiate the prefab gameobject
            var instance = container.InstantiatePrefab(prefab.gameObject, parent);

            // This should never happen since we create this gameobject ourselves
            // in the line above
            var view = FindViewOrThrow<TView>(instance);
            Assert.That(view.gameObject == instance);

            return view;
        }

        static TView FindViewOrThrow<TView>(GameObject instance)
        {
            // Only the root object is searched, never its children.
            if (!instance.TryGetComponent(out TView view))
            {
                System.Type foundViewType = null;
                // This second lookup only makes the error message more helpful by naming whatever
                // UiView type the root actually has.
                if (instance.TryGetComponent(out UiView uiview))
                {
                    foundViewType = uiview.GetType();
                }
                throw new AssertException($"Cannot find view object of type '{typeof(TView)}' on GameObject root '{instance.name}' " + (foundViewType != null ? $", found {foundViewType} instead" : "") + ".");
            }
            return view;
        }
    }
}
