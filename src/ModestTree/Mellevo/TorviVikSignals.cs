/*
 * Groups signal payload classes for focus and about-popup requests. They carry a target
 * GameObject, a world position, or no data, and each value is set only by its constructor.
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

            public GameObject GameObject { get; private set; }
        }

        public class FocusPosition
        {
            public FocusPosition(Vector3 pos)
            {
                Pos = pos;
            }

            public Vector3 Pos { get; private set; }
        }

        /// <summary>
        /// This class has no members, so a receiver learns only that the request happened.
        /// </summary>
        public class ShowAboutPopup
        {
            public ShowAboutPopup()
            {
            }
        }
    }
}
