/*
 * Turns the control events' pointer clicks into MgMouseClickArgs pushed through a subject. The
 * first read of Stream creates the subject and subscribes to PointerClick; no clicks are observed
 * before that. Dispose only drops that subscription and leaves the subject in place, so later
 * reads of Stream return the subject without subscribing again.
 */
using System;
using System.Linq;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Every pointer click on an element (any button) as mouse click arguments; a subscriber that
    /// uses the click uses the pointer event, so it goes no further.
    /// </summary>
    public class MgMouseClickStream : IDisposable
    {
        readonly Component _owner;
        readonly IMgControlEvents _events;
        Subject<MgMouseClickArgs> _subject;
        IDisposable _subscription;

        public MgMouseClickStream(Component owner, IMgControlEvents events)
        {
            _owner = owner;
            _events = events;
        }

        public IObservableRx<MgMouseClickArgs> Stream
        {
            get
            {
                if (_subject == null)
                {
                    _subject = new Subject<MgMouseClickArgs>();
                    _subscription = _events.PointerClick.Subscribe(OnPointerClick);
                }
                return _subject;
            }
        }

        public void Dispose()
        {
            _subscription?.Dispose();
            _subscription = null;
        }

        void OnPointerClick(IMgPointerClickArgs args)
        {
            // Throws InvalidCastException if the click arguments are not MgPointerEventArgs.
            var pointerArgs = (MgPointerEventArgs)args;
            var hits = pointerArgs.AllRaycastHits.ToList();
            // When the arguments carry no top hit, the raw engine event's current raycast is
            // converted instead, with the owner passed along.
            var topHit = pointerArgs.TopRaycastHit
                ?? MgRaycastHit.FromRaycastResult(((UnityEngine.EventSystems.PointerEventData)pointerArgs.RawEventData).pointerCurrentRaycast, _owner);
            var bubbleChain = pointerArgs.EventBubbleChain
                .Select(x => x.Component as IMgControl).Where(x => x != null).ToList();
            // Only the screen position is known here: the deltas are zero and no button is
            // recorded as held.
            var mouse = new MgMouseInfo(
                new MgMouseState(pointerArgs.PointerScreenPosition, Vector2.zero, MgMouseButtonState.None, true),
                Vector2.zero, Vector2.zero);
            var clickArgs = new MgMouseClickArgs(
                topHit, hits.AsReadOnly(), bubbleChain.AsReadOnly(), mouse, null,
                pointerArgs.Button, _owner as IMgControl, pointerArgs.KeyMods);
            _subject.OnNext(clickArgs);
            // OnNext runs the subscribers synchronously, so IsUsed already reflects all of them
            // when the pointer event is marked used.
            if (clickArgs.IsUsed)
                args.Use();
        }
    }
}
