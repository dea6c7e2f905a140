/*
 * Names a controller's hand; Invalid, listed first, is the default zero.
 */
using UnityEngine;
using Zenject;
using UniRx;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public enum VrControllerHand
    {
        Invalid,
        Left,
        Right,
    }
}
