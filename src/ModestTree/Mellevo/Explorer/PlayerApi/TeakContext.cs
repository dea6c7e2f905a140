/*
 * Describes one script event: the object it targets, a state Guid, the event type and the local
 * time at which the context was built. The typed accessors cast the untyped target and return null
 * when it is some other type, so at most one of Model, SoundObject and HitPoint is non-null.
 */
using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakContext
    {
        private readonly object _target;
        private readonly Guid _stateId;
        private readonly TeakEventType _eventType;
        private readonly DateTime _executeTime;

        public TeakContext(object target, Guid stateId, TeakEventType eventType)
        {
            _target = target;
            _stateId = stateId;
            _eventType = eventType;
            // Captured once in the constructor, so Timestamp is the time the context was created,
            // not the time it is read.
            _executeTime = DateTime.Now;
        }

        public object Target
        {
            get { return _target; }
        }

        public Pid SceneId
        {
            // Picks the scene id by type, checking HitPoint first, then SoundObject, then Model.
            // Any other target, including a HitPointLayer or null, yields Pid.Empty.
            get{ return this.HitPoint != null ? this.HitPoint.SceneId : this.SoundObject != null ? this.SoundObject.SceneId : this.Model != null ? Model.SceneId : Pid.Empty; }
        }
        
        public TeakModel Model
        {
            get
            {
                // The as cast already yields null for a null target, so the null check changes
                // nothing about the result.
                return _target != null ? _target as TeakModel : null;
            }
        }

        public TeakSoundObject SoundObject
        {
            get
            {
                return _target != null ? _target as TeakSoundObject : null;
            }
        }
        public TeakHitPoint HitPoint
        {
            get
            {
                return _target != null ? _target as TeakHitPoint : null;
            }
        }

        public TeakHitPoint.TeakHitPointLayer HitPointLayer
        {
            get
            {
                return _target != null ? _target as TeakHitPoint.TeakHitPointLayer : null;
            }
        }

        public Guid StateId
        {
            get { return _stateId; }
        }

        public TeakEventType EventType
        {
            get { return _eventType; }
        }

        public DateTime Timestamp
        {
            get { return _executeTime; }
        }

        public override string ToString()
        {
            return string.Format("TeakContext <Event Type: {0}, Timestamp: {1}>", this.EventType, this.Timestamp);
        }
    }
}
