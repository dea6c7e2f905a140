/*
 * Exposes a stream of release actions and an AR resource request answered through a bool callback.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UniRx;
using ModestTree;

namespace ModestTree.Mellevo
{
    public interface IArResourceMediator
    {
        Subject<Action> ReleaseResourceStream { get; }
        void RequestArResourceFromParent(Action<bool> callback);
    }
}
