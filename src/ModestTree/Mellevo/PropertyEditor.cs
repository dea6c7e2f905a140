/*
 * Base class for spawnable property editors. OnSpawned binds an editor to a property and builds
 * its UI under a parent, OnDespawned tears that down, and Despawn hands the editor back through
 * the injected spawner.
 */
using System;
using Zenject;
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;
using UniRx;

namespace ModestTree.Mellevo
{
    public abstract class PropertyEditor
    {
        [Inject]
        PropertyEditorSpawner _spawner;

        public virtual IObservableRx<Unit> HighlightChanged
        {
            get
            {
                // An editor that does not override this never signals a highlight change.
                return UniRx.Observable.Empty<Unit>();
            }
        }

        public abstract Boolean AlternateHighlight(Boolean highlight);

        public abstract MgUiControl RootPanel
        {
            get;
        }

        public abstract void OnSpawned(
            EditProperty property, Transform parent);

        public abstract void OnDespawned(Transform inactiveParent);

        public virtual void Initialize(Transform inactiveParent)
        {
        }

        public void Despawn()
        {
            _spawner.Despawn(this);
        }

        public virtual void Update()
        {
        }

        public virtual object ParseDefaultValueText(String text)
        {
            // An editor that can turn hint text into a value overrides this; the base throws.
            throw new NotSupportedException();
        }
    }
}
