/*
 * Keeps reusable avatar model instances in stacks, grouped by render pipeline and then by avatar
 * type, all held under one inactive root object. When a stack is first requested, it gets a
 * template instance from the settings entry that matches the active pipeline. Alloc hands out
 * pooled instances while more than one remain. Once only the template is left, Alloc clones the
 * template instead. Return reparents a model under the root, deactivates it and pushes it back.
 * Dispose destroys the root and, with it, every model still parented there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarModelPool : DisposableCollectorBase
    {
        [Serializable]
        public class AvatarPrefab
        {
            public string Type;
            public RenderPipelineType RenderPipelineType;
            public GameObject Prefab;
        }

        [Serializable]
        public class Settings
        {
            public List<AvatarPrefab> AvatarPrefabs;
        }

        private readonly RenderingPipelineManager _renderingPipelineManager;
        private readonly IInstantiator _gameObjectInstantiator;
        private readonly Settings _settings;
        private readonly GameObject _poolRoot;

        /// <summary>
        /// The outer key is the pipeline and the inner key is the avatar type; the bottom entry of
        /// each stack is the template pushed when the stack was created.
        /// </summary>
        private readonly
            Dictionary<RenderPipelineType, Dictionary<string, Stack<GameObject>>> _modelPools =
                new Dictionary<RenderPipelineType, Dictionary<string, Stack<GameObject>>>();


        public AvatarModelPool(RenderingPipelineManager renderingPipelineManager, IInstantiator gameObjectInstantiator,
            Settings settings)
        {
            _renderingPipelineManager = renderingPipelineManager;
            _gameObjectInstantiator = gameObjectInstantiator;
            _settings = settings;

            _poolRoot = _gameObjectInstantiator.CreateEmptyGameObject("Avatar Pool");
            // Because the root is inactive, the templates and any returned models parented under
            // it stay hidden.
            _poolRoot.SetActive(false);
        }

        public override void Dispose()
        {
            if (_poolRoot != null)
                UnityEngine.Object.Destroy(_poolRoot);
            base.Dispose();
        }

        public void Return(string avatarType, RenderPipelineType pipelineType, GameObject avatar)
        {
            if (avatar == null)
            {
                Log.Error("Tried to return a null game object to the avatar pool.");
                return;
            }

            // Callers should pass the pipeline that Alloc reported, so the model goes back into
            // the stack it came from.
            Stack<GameObject> pool = GetOrCreatePool(avatarType, pipelineType);
            avatar.transform.SetParent(_poolRoot.transform);
            avatar.SetActive(false);
            pool.Push(avatar);
        }

        public GameObject Alloc(string avatarType, out RenderPipelineType pipelineType)
        {
            pipelineType = _renderingPipelineManager.ActivePipeline;
            Stack<GameObject> pool = GetOrCreatePool(avatarType, pipelineType);
            // The last remaining entry is the template and is never popped. For example, a stack
            // of 3 pops down to 2, while a stack of 1 is cloned through Peek.
            if (pool.Count > 1)
            {
                GameObject model = pool.Pop();
                model.transform.SetParent(null);
                model.SetActive(true);
                return model;
            }
            else if (pool.Count == 1)
            {
                GameObject model = pool.Peek();
                GameObject item = _gameObjectInstantiator.InstantiatePrefab(model);
                // Copying the name drops the "(Clone)" suffix Unity adds to instantiated objects.
                item.name = model.name;
                item.SetActive(true);
                return item;
            }

            // Reached only when the stack is empty.
            throw Assert.CreateException(
                $"Error while creating avatar. No items or sources found in pool '{avatarType}'. We should never get to this point!");
        }

        private Stack<GameObject> GetOrCreatePool(string avatarType, RenderPipelineType pipelineType)
        {
            if (!_modelPools.TryGetValue(pipelineType, out var renderPipelinePool))
            {
                renderPipelinePool = new Dictionary<string, Stack<GameObject>>();
                _modelPools[pipelineType] = renderPipelinePool;
            }

            if (!renderPipelinePool.TryGetValue(avatarType, out var pool))
            {
                pool = new Stack<GameObject>();
                // The empty stack is stored before the prefab lookup, so if the lookup throws, a
                // later call for the same key finds that empty stack and Alloc throws instead.
                renderPipelinePool[avatarType] = pool;

                if (TryGetAvatarPrefab(avatarType, out GameObject modelPrefab))
                {
                    GameObject item = _gameObjectInstantiator.InstantiatePrefab(modelPrefab, _poolRoot.transform);
                    item.name = modelPrefab.name;
                    item.SetActive(false);
                    pool.Push(item);
                }
                else
                    throw Assert.CreateException(
                        $"Unable to load avatar '{avatarType}' for RenderType '{pipelineType}'.");
            }

            return pool;
        }

        private bool TryGetAvatarPrefab(string avatarType, out GameObject prefab)
        {
            prefab = null;
            // The loop does not stop at the first match, so the last matching entry wins, and
            // matching uses the active pipeline rather than the caller's.
            foreach (AvatarPrefab avatarPrefab in _settings.AvatarPrefabs)
            {
                if (avatarPrefab.RenderPipelineType == _renderingPipelineManager.ActivePipeline &&
                    avatarPrefab.Type == avatarType)
                {
                    prefab = avatarPrefab.Prefab;
                }
            }

            return prefab != null;
        }
    }
}
