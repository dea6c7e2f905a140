#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class ArTrackerController : DisposableCollectorBase
    {
  public class Factory : PlaceholderFactory<IArTracker, ArTrackerController>
        {
        }

        readonly ReactiveProperty<bool> _isFound = new ReactiveProperty<bool>();
        readonly ReactiveProperty<bool> _isTracking = new ReactiveProperty<bool>();
        readonly Subject<ArTrackerController> _disposed = new Subject<ArTrackerController>();
        readonly IArTracker _tracker;

        public ArTrackerController(IArTracker tracker)
        {
            _tracker = tracker;

            _tracker.IsFoundChanged += OnIsFoundChanged;
            _tracker.IsTrackingChanged += OnIsTrackingChanged;
        }

        public IObservableRx<ArTrackerController> Disposed
        {
            get { return _disposed; }
        }

        public Transform Anchor
        {
            get { return _tracker.TrackingAnchor; }
        }

        public IReadOnlyReactiveProperty<bool> IsFound
        {
            get { return _isFound; }
        }

        public IReadOnlyReactiveProperty<bool> IsTracking
        {
            get { return _isTracking; }
        }

        public bool IsVisible
        {
            get { return _tracker.IsVisible; }
            set { _tracker.IsVisible = value; }
        }

        public override void Dispose()
        {
            _disposed.OnNext(this);

            _tracker.IsFoundChanged -= OnIsFoundChanged;
            _tracker.IsTrackingChanged -= OnIsTrackingChanged;
            _tracker.Dispose();
            base.Dispose();
        }

        void OnIsFoundChanged()
        {
            _isFound.Value = _tracker.IsFound;
        }

        void OnIsTrackingChanged()
        {
            _isTracking.Value = _tracker.IsTracking;
        }

        public bool BeginTracking()
        {
            return _tracker.BeginTracking();
        }

        public void StopTracking()
        {
            _tracker.StopTracking();
        }
    }
}

#endif
