/*
 * Unity component, running in edit mode too, that publishes one parameterless event per LateUpdate
 * whenever something has set the flag since the last event. The flag is set by Unity's
 * rect-dimensions callback, by enabling or disabling, and by LateUpdate when local position or
 * rotation moved beyond Mathf.Approximately. Several changes in one frame still produce a single
 * event.
 */
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
  [ExecuteInEditMode]
    public class MgRectTransformDimensionsChangeDetector : MonoBehaviour
    {
        readonly Subject _subject = new Subject();

        /// <summary>
        /// Cleared just before the event fires, so a change made by a subscriber is reported on a
        /// later frame.
        /// </summary>
        bool _triggerEvent;
        /// <summary>
        /// These start at default values, so the first LateUpdate normally sees a change: the
        /// default quaternion has w 0, while identity has w 1.
        /// </summary>
        Vector3 _cachedLocalPosition;
        Quaternion _cachedLocalRotation;

        public IObservableRx<Unit> RectTransformDimensionsChangeStream
        {
            get
            {
                return _subject;
            }
        }

        void OnEnable()
        {
            _triggerEvent = true;
        }

        void OnDisable()
        {
            _triggerEvent = true;
        }

        void LateUpdate()
        {
            if (LocalPositionChanged() || LocalRotationChanged())
            {
                // Refreshing the cache stops a single move from firing on every later frame.
                _cachedLocalPosition = transform.localPosition;
                _cachedLocalRotation = transform.localRotation;
                _triggerEvent = true;
            }

            if (_triggerEvent)
            {
                _triggerEvent = false;
                _subject.OnNext();
            }
        }

        bool LocalRotationChanged()
        {
            return !Mathf.Approximately(_cachedLocalRotation.x, transform.localRotation.x)
                || !Mathf.Approximately(_cachedLocalRotation.y, transform.localRotation.y)
                || !Mathf.Approximately(_cachedLocalRotation.z, transform.localRotation.z)
                || !Mathf.Approximately(_cachedLocalRotation.w, transform.localRotation.w);
        }

        bool LocalPositionChanged()
        {
            return !Mathf.Approximately(_cachedLocalPosition.x, transform.localPosition.x)
                || !Mathf.Approximately(_cachedLocalPosition.y, transform.localPosition.y)
                || !Mathf.Approximately(_cachedLocalPosition.z, transform.localPosition.z);
        }

        void OnRectTransformDimensionsChange()
        {
            _triggerEvent = true;
        }
    }
}
