/*
 * Two plain payload classes for focus requests: one carries a GameObject, the other a Vector3
 * position. Each value is set only in the constructor, because both property setters are private.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class TorviVikSignals
    {
        public class FocusObject
        {
            public FocusObject(GameObject gameObject)
            {
                GameObject = gameObject;
            }

            public GameObject GameObject
            {
                get;
                private set;
            }
        }

        public class FocusPosition
        {
            public FocusPosition(Vector3 pos)
            {
                Pos = pos;
            }

            public Vector3 Pos
            {
                get;
                private set;
            }
        }
    }
}
