/*
 * Drives a rotating wheel menu on a VR controller. A subclass fills the wheel through
 * GenerateWheel, which creates a root under WheelRoot, stores the models and builds 3 or 5 evenly
 * spaced slots. Each slot is wrapped in a WheelItem whose streams call the subclass's
 * AttachWheelItem and DetachWheelItem and record the active slot. Trackpad motion while touched
 * turns the root about its vertical axis and passes the wrapped angle to every item, which fades
 * and raises its streams as it reaches zero or one. Detach destroys the wheel before releasing the
 * base subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using UnityEngine;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public abstract class VrRotateMenuStateHandler<TWheel, TModel> : VrControllerStateHandlerBase
    {
        public GameObject WheelRoot;
        public GameObject MainCanvas;

        protected GameObject _root;

        /// <summary>
        /// Per-item subscriptions are kept apart from _disposeGroup, so ClearCurrentWheel can drop
        /// them while the controller subscriptions stay.
        /// </summary>
        protected readonly DisposeGroup _wheelItemsDisposeGroup = new DisposeGroup();

        protected readonly List<TModel> _currentModelList = new List<TModel>();
        protected readonly List<WheelItem<TWheel>> _wheelItemList = new List<WheelItem<TWheel>>();

        /// <summary>
        /// Index of the slot whose alpha last reached 1; GetNextModelIndex measures slot distances
        /// from it.
        /// </summary>
        protected int _currentActiveItem;
        /// <summary>
        /// Unbounded Y angle in degrees; it is wrapped into 0..360 only when passed to the items.
        /// </summary>
        protected float _totalRotation;
        protected bool _enableRotation = true;

        protected abstract TWheel CreateWheel(GameObject placeholder);

        protected abstract void AttachWheelItem(int index);

        protected abstract void DetachWheelItem(int index);

        public override void Attach()
        {
            base.Attach();

            _controller.IsConnectedStream
                .Subscribe(IsConnectedChanged).AddTo(_disposeGroup);
            // The emitted value is ignored; RotateWheel reads TrackpadDelta from the controller
            // instead.
            _controller.TrackpadValueStream
                .Subscribe(x => RotateWheel()).AddTo(_disposeGroup);
        }

        public override void Detach()
        {
            // The wheel objects and item subscriptions are removed first, then base.Detach hides
            // the icon and releases the controller subscriptions.
            ClearCurrentWheel();
            base.Detach();
        }

        private void IsConnectedChanged(bool newValue)
        {
            if (newValue)
            {
                var wheelAttach = _controller.GetAttachTransform(VrControllerAttachPoint.MainMenu);
                WheelRoot.transform.position = wheelAttach.position;
                WheelRoot.transform.rotation = wheelAttach.rotation;

                var canvasAttach = _controller.GetAttachTransform(VrControllerAttachPoint.MainMenuCanvas);
                MainCanvas.transform.position = canvasAttach.position;
                MainCanvas.transform.rotation = canvasAttach.rotation;
                MainCanvas.GetComponent<BoxCollider>().enabled = false;
            }
        }

        public void ToggleRotation(bool enable)
        {
            _enableRotation = enable;
        }

        public void ShowWheel()
        {
            if (_root != null)
            {
                _root.SetActive(true);
            }
        }

        public void HideWheel()
        {
            if (_root != null)
            {
                _root.SetActive(false);
            }
        }

        protected bool IsWheelItemValid
        {
            get
            {
                return _wheelItemList != null && _wheelItemList.Count > 0;
            }
        }

        protected void RotateWheel()
        {
			// Rotation needs a built, active root, rotation enabled and the trackpad touched, so
			// HideWheel or ToggleRotation(false) freezes it.
			if(_root != null && _root.activeSelf && _enableRotation && _controller.TrackpadTouchHeld)
			{
                // A horizontal delta of 1 turns the wheel 90 degrees against its sign; a delta of
                // +0.5 takes _totalRotation from 0 to -45.
                _totalRotation -= _controller.TrackpadDelta.x * 90f;
                UpdateRotation();
            }
        }

        private void UpdateRotation()
        {
            _root.transform.localRotation = Quaternion.Euler(0f, _totalRotation, 0f);

            for (int i = 0; i < _wheelItemList.Count; i++)
            {
                // Every item receives the same fraction of a turn; -45 degrees wraps to 315,
                // giving 0.875.
                _wheelItemList[i].UpdateView(Mathf.Repeat(_totalRotation, 360f) / 360f);
            }
        }

        protected virtual void GenerateWheel(IEnumerable<TModel> models)
        {
			// The root is created on demand and reused until ClearCurrentWheel destroys it.
			if(_root == null)
			{
                _root = new GameObject("Wheel Root");
                _root.transform.SetParent(WheelRoot.transform, false);
                _root.gameObject.transform.localPosition = Vector3.zero;
                _root.gameObject.transform.localRotation = Quaternion.identity;
                _root.gameObject.transform.localScale = Vector3.one;
            }

            // Models are appended to any already held, and each call adds a further set of items,
            // so a fresh wheel needs ClearCurrentWheel first.
            foreach (var model in models)
            {
                _currentModelList.Add(model);
            }

            if (_currentModelList.Count == 0)
            {
                Log.Error("Found 0 Models. Do Anything?");
            }
			else
			{
                CreateWheelItems(CalculateWheelCount(_currentModelList.Count));
            }

            // This also runs for an empty list, applying the current _totalRotation to the root.
            UpdateRotation();
        }

        protected virtual int CalculateWheelCount(int modelCount)
        {
            // The slot count is capped at 5 whatever the model count: 2 models give 3 slots, 8
            // give 5.
            if (modelCount <= 3)
                return 3;
            else
                return 5;
        }

        protected void ClearCurrentWheel()
        {
            // _totalRotation is not reset, so a rebuilt wheel starts at the previous angle.
            _currentActiveItem = 0;
            _wheelItemsDisposeGroup.Flush();
            _wheelItemList.Clear();
            _currentModelList.Clear();

            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        private void CreateWheelItems(int count)
        {
            for (int i = 0; i < count; i++)
            {
                var placeholder = new GameObject("Placeholder {0}".Fmt(i));
                placeholder.transform.SetParent(_root.transform, false);
                // Each placeholder turns by its share of a full turn plus 90 degrees and then
                // moves 0.04 outward along its own right axis; with 5 slots the angles are 90,
                // 162, 234, 306 and 378.
                placeholder.transform.Rotate(Vector3.up, i * 360f / count + 90f, Space.Self);
                placeholder.transform.Translate(Vector3.right * 0.04f, Space.Self);

                // The item gets its slot index and the slot count, from which WheelItem computes
                // where its fade window starts.
                var item = new WheelItem<TWheel>(i, count, CreateWheel(placeholder));
                item.VisibleStream.Subscribe(AttachWheelItem).AddTo(_wheelItemsDisposeGroup);
                item.InvisibleStream.Subscribe(DetachWheelItem).AddTo(_wheelItemsDisposeGroup);
                item.ActiveStream.Subscribe(ActiveWheelItem).AddTo(_wheelItemsDisposeGroup);
                _wheelItemList.Add(item);
            }
        }

        protected virtual void ActiveWheelItem(int index)
        {
            _currentActiveItem = index;
        }

        protected virtual int GetNextModelIndex(int index)
        {
            var count = _wheelItemList.Count;
            // delta is the signed slot distance from the active slot; with 5 slots, active 0 and
            // index 4, Repeat gives 4, which exceeds 2 (integer 5/2), so delta becomes -1.
            var delta = Mathf.Repeat(index - _currentActiveItem, count);
            if (delta > count / 2)
                delta -= count;

            // The model index moves opposite to delta and wraps over the model count; if the
            // active slot shows model 0 of 7 and delta is -1, the result is model 1.
            return Mathf.RoundToInt(Mathf.Repeat(_wheelItemList[_currentActiveItem].ModelIndex - delta, _currentModelList.Count));
        }
    }

    /// <summary>
    /// Tracks one slot's fade as the wheel turns and reports its transitions through four subjects
    /// that carry the slot index.
    /// </summary>
    public class WheelItem<T>
    {
        private readonly Subject<int> _activeSubject = new Subject<int>();
        private readonly Subject<int> _deactiveSubject = new Subject<int>();
        private readonly Subject<int> _visibleSubject = new Subject<int>();
        private readonly Subject<int> _invisibleSubject = new Subject<int>();

        private int _index;
        private int _count;

        private T _itemRoot;

        /// <summary>
        /// Phase offset of half a turn plus the slot's share: slot 0 of 5 starts at 0.5 and slot 1
        /// at 0.7.
        /// </summary>
        private float _start;
        /// <summary>
        /// Starts at 0, so the first non-zero alpha raises the visible stream.
        /// </summary>
        private float _currentAlpha;

        private GameObject _view;
        private Action<float> _setAlpha;
        private int _modelIndex;

        public IObservableRx<int> ActiveStream
        {
            get
            {
                return _activeSubject;
            }
        }

        public IObservableRx<int> DeactiveStream
        {
            get
            {
                return _deactiveSubject;
            }
        }

        public IObservableRx<int> VisibleStream
        {
            get
            {
                return _visibleSubject;
            }
        }

        public IObservableRx<int> InvisibleStream
        {
            get
            {
                return _invisibleSubject;
            }
        }

        public int ModelIndex
        {
            get
            {
                return _modelIndex;
            }
        }

        public GameObject View
        {
            get
            {
                return _view;
            }
        }

        public T Root
        {
            get
            {
                return _itemRoot;
            }
        }

        public WheelItem(int index, int count, T itemRoot)
        {
            _index = index;
            _count = count;
            _itemRoot = itemRoot;
            _start = Mathf.Repeat(0.5f + (float)_index / (float)_count, 1f);
        }

        /// <summary>
        /// Until SetView is called, _setAlpha is null, which the null-conditional call in
        /// UpdateView allows, and ModelIndex is 0.
        /// </summary>
        public void SetView(GameObject view, Action<float> setAlpha, int modelIndex)
        {
            _view = view;
            _setAlpha = setAlpha;
            _modelIndex = modelIndex;
        }

        public void UpdateView(float angle)
        {
            var alpha = GetAlpha(angle);
            // Streams fire only on a change: leaving 0 raises visible, leaving 1 raises deactive,
            // and arriving at 0 or 1 raises invisible or active, so a jump from 0 to 1 raises
            // visible and then active.
            if (_currentAlpha != alpha)
            {
                if (_currentAlpha == 0f)
                {
                    _visibleSubject.OnNext(_index);
                }

                if (_currentAlpha == 1f)
                {
                    _deactiveSubject.OnNext(_index);
                }

                _currentAlpha = alpha;

                if (_currentAlpha == 0f)
                {
                    _invisibleSubject.OnNext(_index);
                }

                if (_currentAlpha == 1f)
                {
                    _activeSubject.OnNext(_index);
                }

                _setAlpha?.Invoke(alpha);
            }
        }

        private float GetAlpha(float angle)
        {
            // With 5 slots an item is hidden below phase 0.25, fades in up to 0.4, is fully shown
            // until 0.6, fades out up to 0.75 and is hidden beyond; slot 0 at angle 0 has phase
            // 0.5, so its alpha is 1.
            angle = Mathf.Repeat(_start + angle, 1.0f);
            if (angle < 0.25f)
            {
                return 0f;
            }
            else if (angle < 0.5f - 0.5f / _count)
            {
                return Mathf.InverseLerp(0.25f, 0.5f - 0.5f / _count, angle);
            }
            else if (angle < 0.5f + 0.5f / _count)
            {
                return 1f;
            }
            else if (angle < 0.75f)
            {
                return 1f - Mathf.InverseLerp(0.5f + 0.5f / _count, 0.75f, angle);
            }
            else
            {
                return 0f;
            }
        }
    }
}
