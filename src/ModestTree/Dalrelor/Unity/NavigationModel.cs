/*
 * Holds navigation state between moves: the move vector, a repeat count, the last direction and
 * time, and cached axis event data.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Dalrelor.Unity
{
    struct NavigationModel
    {
        public Vector2 move;
        public int consecutiveMoveCount;
        public MoveDirection lastMoveDirection;
        public float lastMoveTime;
        public AxisEventData eventData;

        /// <summary>
        /// Clears only the move vector; all the other fields keep their values.
        /// </summary>
        public void Reset()
        {
            this.move = Vector2.zero;
        }
    }
}
