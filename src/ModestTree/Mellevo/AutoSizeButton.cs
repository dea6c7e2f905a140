/*
 * Wraps a pooled button whose height is fitted to one line of text plus vertical padding, and
 * whose width is fitted by a child size fitter. The nested Pool builds each instance once under an
 * inactive root, then moves its button under a caller-given parent on spawn and back under the
 * inactive root on despawn. Callers spawn through the pool and return the item with Despawn, which
 * reuses the built UI instead of creating new controls.
 */
using System;
using Zenject;
using UnityEngine;
using ModestTree;
using ModestTree.Dalrelor;
using UnityEngine.Events;
using ModestTree.Util;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    public class AutoSizeButton
    {
        readonly Settings _settings;
        readonly UiGenericControlFactory _controlFactories;
        readonly IUiFactory _uiFactory;
        readonly Pool _pool;
        MgButton _button;
        MgText _text;

        public AutoSizeButton(
            Pool pool,
            UiGenericControlFactory controlFactories,
            IUiFactory uiFactory,
            Settings settings)
        {
            _settings = settings;
            _uiFactory = uiFactory;
            _controlFactories = controlFactories;
            _pool = pool;
        }

        public MgButton Button
        {
            get
            {
                return _button;
            }
        }

        public MgText Text
        {
            get
            {
                return _text;
            }
        }

        /// <summary>
        /// Runs once per pooled instance, from Pool.OnCreated, so the controls are built under the
        /// inactive root before any spawn.
        /// </summary>
        void Initialize(Transform inactiveParent)
        {
            _button = _uiFactory.Create(inactiveParent).GetRoot<MgButton>();

            var rt = _button.RectTransform;
            // Pivot and both anchors are top-left, so sizeDelta below is the button's actual size,
            // and anchoredPosition offsets from the parent's top-left corner.
            rt.pivot = new Vector2(0, 1);
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.anchoredPosition = Vector2.zero;

            _text = _controlFactories.Text.Create(_button.RectTransform).GetRoot<MgText>();
            _text.SetTransformWidth = true;
            _text.color = new Color(214, 214, 214);

            var textRt = _text.RectTransform;
            textRt.pivot = new Vector2(0, 1);
            // The text stretches vertically with the button but not horizontally. The negative
            // sizeDelta height takes away one padding at the top and one at the bottom.
            textRt.anchorMin = new Vector2(0, 0);
            textRt.anchorMax = new Vector2(0, 1);
            textRt.sizeDelta = new Vector2(0, -2 * _settings.VerticalPadding);
            textRt.anchoredPosition = new Vector2(_settings.HorizontalPadding, -_settings.VerticalPadding);

            // Height is the text's preferred height plus padding on both sides. For example, a
            // preferred height of 18 with VerticalPadding 3 gives 24. Width starts at 0 and is
            // left to the size fitter added next.
            rt.sizeDelta = new Vector2(0, _text.TextPreferredHeight + _settings.VerticalPadding*2);

            // The widths on this are controller by the decorator mgui
            var childSizeFitter = rt.gameObject.AddComponent<MgChildSizeFitter>();
            childSizeFitter.HorizontalExpandMode = MgChildSizeFitter.HorizontalExpandModes.PreferredSize;
            childSizeFitter.PaddingHorizontal = _settings.HorizontalPadding;
        }

        void AddChildSizeFitter(RectTransform rt)
        {
            var childSizeFitter = rt.gameObject.AddComponent<MgChildSizeFitter>();
            childSizeFitter.VerticalExpandMode = MgChildSizeFitter.VerticalExpandModes.PreferredSize;
        }

        void OnSpawned(Transform parent)
        {
            // Passing false keeps the local layout built in Initialize, rather than preserving the
            // world position, when the button moves to the new parent.
            _button.RectTransform.SetParent(parent, false);
        }

        void OnDespawned(Transform inactiveParent)
        {
            _button.RectTransform.SetParent(inactiveParent, false);
        }

        public void Despawn()
        {
            _pool.Despawn(this);
        }

        [Serializable]
        public class Settings
        {
            public float HorizontalPadding;
            public float VerticalPadding;
        }

        /// <summary>
        /// A Zenject memory pool. OnCreated runs once per new item, Reinitialize on every Spawn
        /// with the parent argument, and OnDespawned on every return.
        /// </summary>
        public class Pool : MemoryPool<Transform, AutoSizeButton>
        {
            Transform _inactiveRoot;

            public Pool(Transform inactiveRoot)
            {
                _inactiveRoot = inactiveRoot;
            }

            protected override void OnCreated(AutoSizeButton item)
            {
                item.Initialize(_inactiveRoot);
            }

            protected override void Reinitialize(Transform parent, AutoSizeButton item)
            {
                item.OnSpawned(parent);
            }

            protected override void OnDespawned(AutoSizeButton item)
            {
                item.OnDespawned(_inactiveRoot);
            }
        }
    }
}
