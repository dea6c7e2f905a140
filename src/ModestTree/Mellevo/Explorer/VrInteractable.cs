/*
 * Exposes grab state as a read-only reactive property driven by Grab and Release, and turns the
 * object's collider into a trigger.
 */
using ModestTree.Mellevo;
using UnityEngine;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary> Manages a grabbable item within VR. </summary>
    public class VrInteractable : MonoBehaviour
    {
        public IReadOnlyReactiveProperty<bool> IsGrabbedStream;

        private readonly Subject<bool> _isGrabbedSubject = new Subject<bool>();
        private Collider _collider;

        private void Awake()
        {
            // Created in Awake, so IsGrabbedStream is null before Awake runs.
            IsGrabbedStream = new ReadOnlyReactiveProperty<bool>(_isGrabbedSubject);
            // Awake needs a Collider on the same GameObject.
            _collider = GetComponent<Collider>();
            _collider.isTrigger = true;
        }

        public void Grab()
        {
            _isGrabbedSubject.OnNext(true);
        }

        public void Release()
        {
            _isGrabbedSubject.OnNext(false);
        }
    }
}
