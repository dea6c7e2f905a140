/*
 * Keeps one stack of avatar GameObjects per avatar type string and loads each type's model on its
 * first request. Alloc starts or joins a CreateNewPool task for the type. It then hands out a
 * returned instance or a clone of the stack's source, and Return parks instances under an inactive
 * root. CreateNewPool tries a publish-data asset override first, then a prefab from Settings, and
 * otherwise shares the default type's stack. Reinitialize supplies the publish data read by the
 * override lookup, and Dispose releases loaded assets and destroys the root along with everything
 * parked under it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using UnityEngine.Networking;
using ModestTree.Util;
using ModestTree.Mellevo;
using ModestTree;

namespace ModestTree.Mellevo.Explorer
{
    public class AvatarModelPool : DisposableCollectorBase
    {
        public AvatarModelPool(
            IInstantiator gameObjectInstantiator,
            AsyncProcessor asyncProcessor,
            IAssetManager assetMananger,
            Settings settings)
        {
            _gameObjectInstantiator = gameObjectInstantiator;
            _asyncProcessor = asyncProcessor;
            _assetMananger = assetMananger;
            _settings = settings;
            
            _poolRoot = _gameObjectInstantiator.CreateEmptyGameObject("Avatar Pool");
            // The root is inactive, so anything parented to it is inactive in the hierarchy
            // whatever its own active flag.
            _poolRoot.SetActive(false);

            _modelPools = new Dictionary<string, Stack<GameObject>>();
            _loadingTasks = new Dictionary<string, Task>();
            _loadedAssetBundles = new Dictionary<string, AssetBundle>();
            _assetHandles = new Dictionary<Guid, AssetHandle<ModelLoadResult>>();
        }

        public override void Dispose()
        {
            // cleanup all assets
            foreach(var bundle in _loadedAssetBundles)
            {
                if(bundle.Value != null)
                    bundle.Value.Unload(true);
            }
            foreach(var assetHandle in _assetHandles.Values)
            {
                assetHandle.Dispose();
            }

            _loadedAssetBundles.Clear();
            _assetHandles.Clear();
            
            // cleanup game obj
            if(_poolRoot != null)
            {
                // Destroying the root also destroys every pool source and parked instance under
                // it; avatars currently handed out are not under it.
                GameObject.Destroy(_poolRoot);
            }
            base.Dispose();
        }

        /// <summary>
        /// Pools already built keep their source, and only types first requested afterwards read
        /// the new data. It must be set before Alloc first asks for one of the type names that
        /// TryGetAvatarOverride maps, because that lookup reads its fields.
        /// </summary>
        public void Reinitialize(PublishData publishData)
        {
            _publishData = publishData;
        }

        public void Return(string avatarType, GameObject avatar)
        {
            if(_modelPools.ContainsKey(avatarType))
            {
                if(avatar != null)
                {
                    // A type that fell back to the default shares the default's stack, so its
                    // returned instances join that shared stack.
                    avatar.transform.SetParent(_poolRoot.transform);
                    avatar.SetActive(false);
                    _modelPools[avatarType].Push(avatar);
                }
                else
                {
                    Log.Error("Tried to return a null game object to the avatar pool.");
                }
            }
            else
            {
                Assert.CreateException("Tried to return an avatar '{0}' to a pool that doesn't exist!", avatarType);
            }
        }

        public async Task<GameObject> Alloc(string avatarType)
        {
            if(!_modelPools.ContainsKey(avatarType))
            {
                // Concurrent requests for a new type await the same stored task instead of loading
                // twice. The task stays in the dictionary, so after a load that threw, every later
                // Alloc of that type throws again.
                if(!_loadingTasks.ContainsKey(avatarType))
                    _loadingTasks.Add(avatarType, CreateNewPool(avatarType));
                await _loadingTasks[avatarType];
            }
            
            var currentPool = _modelPools[avatarType];

            // The bottom entry is the source pushed by CreateNewPool and is never handed out.
            // Example: [source] gives a clone; after Return(a) the stack is [source, a], and the
            // next Alloc pops a, leaving [source].
            if(currentPool.Count > 1)
            {
                var avatar = currentPool.Pop();
                avatar.transform.SetParent(null);
                avatar.SetActive(true);
                return avatar;
            }
            // We never want to drain the pool - go through all sources and create a clone
            else if(currentPool.Count == 1)
            {
                var source = currentPool.Peek();
                // The clone gets no parent, so it lands in the scene root rather than under the
                // inactive pool root. Copying the name drops the "(Clone)" suffix Unity appends.
                var avatar = _gameObjectInstantiator.InstantiatePrefab(source);
                avatar.name = source.name;
                avatar.SetActive(true);
                return avatar;

            }
            else
            {
                throw Assert.CreateException(
                    "Error while creating avatar. No items or sources found in pool '{0}'. We should never get to this point!",
                    avatarType);
            }
        }

        async Task CreateNewPool(string avatarType)
        {
            GameObject avatarSource = null;
            // check asset manager for avatar asset override
            Guid key;
            if(TryGetAvatarOverride(avatarType, out key))
            {
                AssetHandle<ModelLoadResult> handle;
                // Handles are cached by asset key, so types whose overrides point at the same
                // asset share one load.
                if(!_assetHandles.TryGetValue(key, out handle))
                {
                    handle = _assetMananger.Load<ModelLoadResult>(key);
                    _assetHandles.Add(key, handle);
                }

                // Polls once per frame until the asset manager reports the load finished.
                while(handle.IsLoading.Value)
                    await Awaiters.NextFrame;

                // rethrow exceptions
                if(handle.LoadException != null)
                {
                    throw Assert.CreateException(handle.LoadException.Value,
                        "Unable to load avatar: {0}",
                        handle.LoadException.Value.Message);
                }
                avatarSource = handle.Content.Value.RootObject;
                handle = null;
            }
            // check local prefabs if not found
            else
            {
                GameObject prefab;
                if(TryGetAvatarPrefab(avatarType, out prefab))
                {
                    avatarSource = prefab;
                }
            }

            if(avatarSource != null)
            {
                // The pool keeps its own inactive instance as the source that Alloc clones.
                var poolSource = _gameObjectInstantiator.InstantiatePrefab(avatarSource, _poolRoot.transform);
                poolSource.name = avatarSource.name;
                poolSource.SetActive(false);
                _modelPools.Add(avatarType, new Stack<GameObject>());
                _modelPools[avatarType].Push(poolSource);
            }
            // set default avatar to be the same pool as current
            else
            {
                // The default type cannot fall back to itself; every other unresolved type ends up
                // sharing the default's stack.
                Assert.That(avatarType != _defaultAvatar, 
                    "Unable to load default avatar as well. Include avatar assets and restart.");

                // NOTE: if the default pool is missing this function will recurse to load it
                if(!_modelPools.ContainsKey(_defaultAvatar))
                {
                    if(!_loadingTasks.ContainsKey(_defaultAvatar))
                        _loadingTasks.Add(_defaultAvatar, CreateNewPool(_defaultAvatar));
                    await _loadingTasks[_defaultAvatar];
                }

                // The fallback maps to the very same Stack object. For example, a "pc" request
                // with no override and no prefab allocates from and returns to the default's
                // stack.
                _modelPools.Add(avatarType, _modelPools[_defaultAvatar]);
            }
        }

        bool TryGetAvatarOverride(string avatarType, out Guid assetKey)
        {
            // Only the five type names below are looked up; any other name, or an unset publish
            // field, leaves the key empty and returns false.
            var key = Guid.Empty;
            switch(avatarType)
            {
                case "ios":
                    key = _publishData.AvatarIos ?? Guid.Empty;
                    break;
                case "android":
                    key = _publishData.AvatarAndroid ?? Guid.Empty;
                    break;
                case "pc":
                    key = _publishData.AvatarPc ?? Guid.Empty;
                    break;
                case "femalevr":
                    key = _publishData.AvatarFemaleVr ?? Guid.Empty;
                    break;
                case "malevr":
                    key = _publishData.AvatarMaleVr ?? Guid.Empty;
                    break;
                default:
                    break;
            }
            assetKey = key;
            return assetKey != Guid.Empty;
        }
        bool TryGetAvatarPrefab(string avatarType, out GameObject prefab)
        {
            prefab = null;
            // The loop does not stop at a match, so with duplicate Type entries the last one wins.
            foreach (var p in _settings.AvatarPrefabs)
            {
                if(p.Type == avatarType)
                    prefab = p.Prefab;
            }
            return prefab != null;
        }

        readonly IInstantiator _gameObjectInstantiator;
        readonly AsyncProcessor _asyncProcessor;
        readonly IAssetManager _assetMananger;
        readonly Settings _settings;

        readonly GameObject _poolRoot;
        readonly Dictionary<string, Stack<GameObject>> _modelPools;
        readonly Dictionary<string, Task> _loadingTasks;
        readonly Dictionary<string, AssetBundle> _loadedAssetBundles;
        readonly Dictionary<Guid, AssetHandle<ModelLoadResult>> _assetHandles;
        PublishData _publishData;

        static string _defaultAvatar = "Droid1";

        [Serializable]
        public class AvatarPrefab
        {
            public string Type;
            public GameObject Prefab;
        }

        [Serializable]
        public class Settings
        {
            public List<AvatarPrefab> AvatarPrefabs;
        }
    }
}
