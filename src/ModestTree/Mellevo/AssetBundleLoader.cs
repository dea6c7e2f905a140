using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Loads a model asset bundle: reads the file, opens the bundle and hands out the model prefab
    /// named after the file. The bundle is unloaded with the loader.
    /// </summary>
    public class AssetBundleLoader : FileLoaderBase<ModelLoadResult>
    {
        Settings _settings;
        AssetBundle _bundle;
        ModelLoadResult _cachedValue;

        [Inject]
        public void ConstructAssetBundleLoader(Settings settings)
        {
            _settings = settings;
        }

        protected override Task<ModelLoadResult> CreateInstanceImpl(CancellationToken cancel)
        {
            return Task.FromResult(_cachedValue);
        }

        protected override void ReturnInstanceImpl(ModelLoadResult instance)
        {
        }

        protected override async Task LoadImpl(Guid referenceKey, CancellationToken cancelToken)
        {
            var data = await Request.ReadBytes(referenceKey, cancelToken);

            _bundle = AssetBundle.LoadFromMemory(data);

            // The prefab is named after the file, which the entry's display name gives.
            var root = _bundle.LoadAsset<GameObject>(Request.RequestedEntry.DisplayName);

            _cachedValue = new ModelLoadResult
            {
                RootObject = root,
                InteractiveTransforms = new Transform[0],
                Materials = new Material[0],
                Animations = new AnimationClip[0],
            };
        }

        protected override void UnloadImpl()
        {
            if (_bundle != null)
            {
                _bundle.Unload(true);
                _bundle = null;
            }

            _cachedValue = null;
        }

        [Serializable]
        public class Settings
        {
        }
    }
}
