/*
 * Forwards dimension-change events from each direct child's first detector component into one
 * shared subject, resubscribing whenever the object is enabled or its child set changes, and
 * flushing those subscriptions on disable.
 */
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    [ExecuteInEditMode]
    public class MgChildRectTransformDimensionsWatcher : MonoBehaviour
    {
        readonly Subject _subject = new Subject();
        readonly DisposeGroup _subscriptions = new DisposeGroup();

        public IObservableRx<Unit> ChildRectTransformDimensionsChangeStream
        {
            get
            {
                return _subject;
            }
        }

        void OnEnable()
        {
            UpdateSubscriptions();
        }

        void OnDisable()
        {
            _subscriptions.Flush();
        }

        void OnTransformChildrenChanged()
        {
            UpdateSubscriptions();
        }

        void UpdateSubscriptions()
        {
            _subscriptions.Flush();
            var children = MgListPool<Component>.Get();

            for (var i = 0; i < transform.childCount; i++)
            {
                // Unity's GetComponents clears and refills the list, so only this child's
                // detectors are counted; only the first is used, and children without one are
                // skipped.
                transform.GetChild(i).GetComponents(typeof(MgRectTransformDimensionsChangeDetector), children);

                if (children.Count > 0)
                {
                    ((MgRectTransformDimensionsChangeDetector)children[0]).RectTransformDimensionsChangeStream
                        .Subscribe(_subject).AddTo(_subscriptions);
                }
            }

            // Returns the pooled list after the loop.
            MgListPool<Component>.Release(children);
        }
    }
}
