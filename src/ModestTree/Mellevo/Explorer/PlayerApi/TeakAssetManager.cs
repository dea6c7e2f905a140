/*
 * Serves texture, sprite, lesson, audio and text assets to player scripts by asset key, keeping
 * one handle per key in a dictionary. Each Load method converts the Guid to an EntryKey and asks
 * the injected IAssetManager for a handle only on a cache miss. It then wraps the handle in an
 * awaitable tied to the caller's fork, so scripts can wait for the asset. UnloadAsset releases one
 * handle and Dispose releases all of them, so a handle lives until one of these runs.
 */
using System;
using System.Collections.Generic;
using ModestTree.Teak.Engine;
using ModestTree;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    public class TeakAssetManager : DisposableCollectorBase
    {
        /// <summary>
        /// Handles are cached per key only, not per type, so whichever Load method reaches a key
        /// first decides the asset type that later calls for that key get back.
        /// </summary>
        readonly Dictionary<EntryKey, IAssetHandle> _assetHandles = new Dictionary<EntryKey, IAssetHandle>();
        readonly IAssetManager _assetManager;

        public TeakAssetManager(IAssetManager assetManager)
        {
            _assetManager = assetManager;
        }

        [TeakIgnore]
        public override void Dispose()
        {
            // Disposes every cached handle before clearing, so an asset is not left loaded once
            // its handle is no longer reachable; base.Dispose runs last.
            foreach (IAssetHandle assetHandle in _assetHandles.Values)
            {
                assetHandle.Dispose();
            }
            _assetHandles.Clear();

            base.Dispose();
        }

        public void UnloadAsset(Guid assetKey)
        {
            // Every Load call for a key shares one handle, so one unload releases the asset for
            // all earlier callers. Unknown or already unloaded keys are ignored.
            EntryKey key = (EntryKey)assetKey;
            IAssetHandle assetHandle;
            if (_assetHandles.TryGetValue(key, out assetHandle))
            {
                assetHandle.Dispose();
                _assetHandles.Remove(key);
            }
        }

        [TeakCoroutine]
        [TeakType("Texture")]
        public ITeakAwaitable LoadTexture(Guid assetKey, [TeakAutoParameter] TeakFork fork)
        {
            EntryKey key = (EntryKey)assetKey;
            IAssetHandle assetHandle;
            // On a miss the handle is created and cached at once, so a second request made before
            // loading finishes reuses the same handle instead of starting another load.
            if (!_assetHandles.TryGetValue(key, out assetHandle))
            {
                assetHandle = _assetManager.Load<Texture2D>(key);
                _assetHandles.Add(key, assetHandle);
            }
            // A new awaitable is made on each call even when the handle came from the cache, so
            // every waiting fork gets its own wait over the shared handle.
            return TeakStaticHelper.Instance.CreateAssetLoadHandler(fork, assetHandle);
        }

        [TeakCoroutine]
        [TeakType("Texture2D")]
        public ITeakAwaitable LoadTexture2D(Guid assetKey, [TeakAutoParameter] TeakFork fork)
        {
            // Loads a Texture2D, as LoadTexture does, so the two methods share the same cache
            // entry for a key.
            EntryKey key = (EntryKey)assetKey;
            IAssetHandle assetHandle;
            if (!_assetHandles.TryGetValue(key, out assetHandle))
            {
                assetHandle = _assetManager.Load<Texture2D>(key);
                _assetHandles.Add(key, assetHandle);
            }
            return TeakStaticHelper.Instance.CreateAssetLoadHandler(fork, assetHandle);
        }

        [TeakCoroutine]
        [TeakType("Sprite")]
        public ITeakAwaitable LoadSprite(Guid assetKey, [TeakAutoParameter] TeakFork fork)
        {
            EntryKey key = (EntryKey)assetKey;
            IAssetHandle assetHandle;
            if (!_assetHandles.TryGetValue(key, out assetHandle))
            {
                assetHandle = _assetManager.Load<Sprite>(key);
                _assetHandles.Add(key, assetHandle);
            }
            return TeakStaticHelper.Instance.CreateAssetLoadHandler(fork, assetHandle);
        }

        [TeakCoroutine]
        [TeakType("PublishData")]
        public ITeakAwaitable LoadLesson(Guid assetKey, [TeakAutoParameter] TeakFork fork)
        {
            EntryKey key = (EntryKey)assetKey;
            IAssetHandle assetHandle;
            if (!_assetHandles.TryGetValue(key, out assetHandle))
            {
                assetHandle = _assetManager.Load<PublishData>(key);
                _assetHandles.Add(key, assetHandle);
            }
            return TeakStaticHelper.Instance.CreateAssetLoadHandler(fork, assetHandle);
        }

        [TeakCoroutine]
        [TeakType("AudioClip")]
        public ITeakAwaitable LoadAudioClip(Guid assetKey, [TeakAutoParameter] TeakFork fork)
        {
            EntryKey key = (EntryKey)assetKey;
            IAssetHandle assetHandle;
            if (!_assetHandles.TryGetValue(key, out assetHandle))
            {
                assetHandle = _assetManager.Load<AudioClip>(key);
                _assetHandles.Add(key, assetHandle);
            }
            return TeakStaticHelper.Instance.CreateAssetLoadHandler(fork, assetHandle);
        }

        [TeakCoroutine]
        [TeakType("string")]
        public ITeakAwaitable LoadText(Guid assetKey, [TeakAutoParameter] TeakFork fork)
        {
            EntryKey key = (EntryKey)assetKey;
            IAssetHandle assetHandle;
            if (!_assetHandles.TryGetValue(key, out assetHandle))
            {
                assetHandle = _assetManager.Load<string>(key);
                _assetHandles.Add(key, assetHandle);
            }
            return TeakStaticHelper.Instance.CreateAssetLoadHandler(fork, assetHandle);
        }
    }
}
