/*
 * Mutable carrier for one color-change event; MgColorButton fills a new instance for each change
 * and publishes it as IMgColorChangeArgs.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgColorChangeArgs : IMgColorChangeArgs
    {
        Color _color;
        bool _userModified;

        public Color Color
        {
            get
            {
                return _color;
            }
            set
            {
                _color = value;
            }
        }

        public bool UserModified
        {
            get
            {
                return _userModified;
            }
            set
            {
                _userModified = value;
            }
        }
    }
}
