/*
 * Pools property editors of one concrete type for a Zenject memory pool, with the editor's id, its
 * edit types and its label setting supplied at injection. New editors are initialized under a
 * lazily created parent beneath an inactive root. Spawning hands an editor its property and moves
 * it under the caller's transform, and despawning moves it back under that hidden parent. Each
 * pool hook asserts that the item's exact type equals EditorType and checks where its RootPanel
 * ended up, and spawning also warns about layout settings that break vertical stacking.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using ModestTree;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo
{
    public class PropertyEditorPool : MemoryPool<EditProperty, Transform, PropertyEditor>
    {
        /// <summary>
        /// Binding id for the injected list of value types, so that list is resolved apart from any
        /// other List&lt;Type&gt; binding.
        /// </summary>
        public const string EditTypeInjectId = "EditType";

        List<Type> _editTypes;

        Transform _inactiveParent;
        Transform _inactiveRoot;

        [Inject]
        public void Construct(
            string editorId, Type editorType, Transform inactiveRoot, bool customHorizontalLabel,
            [Inject(Id = EditTypeInjectId)] List<Type> editTypes)
        {
            _inactiveRoot = inactiveRoot;

            EditorId = editorId;
            EditorType = editorType;
            CustomHorizontalLabel = customHorizontalLabel;
            _editTypes = editTypes;
        }

        Transform InactiveParent
        {
            get
            {
                // Parked editors stay hidden only because the whole root is inactive, and the
                // getter asserts this on every access.
                Assert.That(!_inactiveRoot.gameObject.activeInHierarchy);

                if (_inactiveParent == null)
                {
                    // Created on first use, one child per pool, named after the editor type; the
                    // false argument to SetParent keeps local transform values instead of world
                    // ones.
                    _inactiveParent = new GameObject(EditorType.PrettyName()).transform;
                    _inactiveParent.SetParent(_inactiveRoot, false);
                }

                return _inactiveParent;
            }
        }

        public bool CustomHorizontalLabel
        {
            get;
            private set;
        }

        public Type EditorType
        {
            get;
            private set;
        }

        public string EditorId
        {
            get;
            private set;
        }

        // This tells us for which types of properties we can use this editor to edit stuff
        // It is used to determine which editor to use for a given type
        public IReadOnlyList<Type> EditTypes
        {
            get { return _editTypes; }
        }

        protected override void OnCreated(PropertyEditor item)
        {
            Assert.IsEqual(item.GetType(), EditorType);

            // Fresh instances are built directly under the hidden parent, so a new editor stays
            // invisible until it is spawned.
            item.Initialize(InactiveParent);

            if (item.RootPanel != null)
            {
                Assert.IsEqual(item.RootPanel.transform.parent, InactiveParent);
                Assert.That(!item.RootPanel.gameObject.activeInHierarchy);
            }
        }

        protected override void OnDespawned(PropertyEditor item)
        {
            Assert.IsEqual(item.GetType(), EditorType);

            item.OnDespawned(InactiveParent);

            if (item.RootPanel != null)
            {
                Assert.IsEqual(item.RootPanel.transform.parent, InactiveParent,
                    "Property editor '{0}' did not reparent correctly during despawn!".Fmt(EditorType.PrettyName()));
                Assert.That(!item.RootPanel.gameObject.activeInHierarchy);
            }
        }

        protected override void Reinitialize(EditProperty property, Transform parent, PropertyEditor item)
        {
            // Only the first editor spawned for a property is recorded on it; a later spawn for
            // the same property leaves that reference as it was.
            if (property.Editor == null)
            {
                property.Editor = item;
            }

            item.OnSpawned(property, parent);

            Assert.IsNotNull(item.RootPanel);
            Assert.IsEqual(item.RootPanel.transform.parent, parent,
                "Property editor '{0}' did not reparent correctly during spawn!".Fmt(EditorType.PrettyName()));

            var rectTransform = item.RootPanel.RectTransform;

            // Vector2.up is (0, 1), the top-left pivot. The early return gives at most one warning
            // per spawn, because the anchor check runs only once the pivot is correct.
            if (rectTransform.pivot != Vector2.up)
            {
                Log.Warn("Editor '{0}' should use pivot (0, 1)!  This is important otherwise the vertical layout can sometimes display elements in the wrong location",
                    EditorType.PrettyName());
                return;
            }

            if (rectTransform.anchorMin.y != 1 || rectTransform.anchorMax.y != 1)
            {
                Log.Warn("Editor '{0}' should use anchor y set to 1!  This is important otherwise the content size fitter will not include it in its calculation",
                    EditorType.PrettyName());
            }
        }
    }
}
