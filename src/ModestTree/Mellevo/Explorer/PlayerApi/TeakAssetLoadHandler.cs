/*
 * Turns an asset handle into a script awaitable that blocks until the handle stops loading, then
 * yields the loaded content, or null if loading failed. Advance polls the handle, and the _loaded
 * latch makes the error check and result decision happen once. Every hook except Advance does
 * nothing.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakAssetLoadHandler : ITeakAwaitable
    {
        readonly Args _args;

        bool _successful;
        bool _loaded;

        public TeakAssetLoadHandler(
            Args args)
        {
            _args = args;
        }

        public void Start(TeakVm vm)
        {
        }

        public void Enter(TeakVm vm)
        {
        }

        public void Advance(TeakVm vm)
        {
            // Once latched, later Advance calls do nothing, so a failure is logged only once.
            if (!_args.AssetHandle.IsLoading && !_loaded)
            {
                _loaded = true;

                // Check for errors
                if (_args.AssetHandle.LoadException != null)
                {
                    Log.Error("Tried to load asset with key {0} ".Fmt(_args.AssetHandle.AssetKey) +
                        "but failed with error: " + _args.AssetHandle.LoadException.Message);
                }
                else
                {
                    // Set only when no LoadException exists, so Result stays null both on failure
                    // and before loading ends.
                    _successful = true;
                }
            }
        }

        public void Exit(TeakVm vm)
        {
        }

        public void Abort(TeakVm vm, Exception ex)
        {
        }

        public void Complete(TeakVm vm)
        {
        }

        /// <summary>
        /// Completes once loading ends, whether it succeeded or not. Callers tell the two apart by
        /// a null Result.
        /// </summary>
        public TeakAwaitableStates State
        {
            get
            {
                if (!_loaded)
                {
                    return TeakAwaitableStates.Blocking;
                }

                return TeakAwaitableStates.Complete;
            }
        }

        public object Result
        {
            get
            {
                if (!_successful)
                {
                    return null;
                }

                return _args.AssetHandle.LoadContent;
            }
        }

        public class Args
        {
            public IAssetHandle AssetHandle;
        }

        public class Factory : PlaceholderFactory<Args, TeakAssetLoadHandler>
        {
        }
    }
}
