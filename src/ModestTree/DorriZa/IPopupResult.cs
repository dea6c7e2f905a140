/*
 * Declares a disposable popup result that exposes an observable stream of class-typed results.
 */
using System;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using UniRx;

namespace ModestTree.DorriZa
{
    public interface IPopupResult<TResult> : IDisposable where TResult : class
    {
        IObservableRx<TResult> ResultStream { get; }
    }
}
