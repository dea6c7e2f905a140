/*
 * Lightweight event data types. The base carries a used flag that Use sets and Reset clears, so
 * one instance can be reused across events. The axis variant adds a move vector and a direction.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor
{
    // mgui analog of AxisEventData
    public class MgAxisEventData : MgBaseEventData
    {
        public Vector2 moveVector { get; set; }
        public MgMoveDirection moveDir { get; set; }

        /// <summary>
        /// Starts with no movement: a zero vector and MgMoveDirection.None.
        /// </summary>
        public MgAxisEventData()
        {
            moveVector = Vector2.zero;
            moveDir = MgMoveDirection.None;
        }
    }

    // mgui analog of BaseEventData
    public class MgBaseEventData
    {
        private bool _used;

        public MgBaseEventData()
        {}

        public void Reset()
        {
            _used = false;
        }

        public virtual void Use()
        {
            _used = true;
        }

        public bool used
        {
            get { return _used; }
        }

        public GameObject selectedObject
        {
            get { throw Assert.CreateException("ROBINTODO"); }
            set { throw Assert.CreateException("ROBINTODO"); }
        }
    }
}
