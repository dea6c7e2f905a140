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
    public class AssetBundleLoader : FileLoaderBase
    {
        Settings _settings;
        AssetBundle _bundle;

        [Inject]
        public void ConstructAssetBundleLoader(Settings settings)
        {
            _settings = settings;
        }

        public override bool IsCompatableWith(Type type)
        {
            return type.IsAssignableFrom(typeof(ModelLoadResult));
        }

        protected override async Task Load(CancellationToken cancelToken)
        {
            var data = await _assetManager.ReadBytes(_fileKey, cancelToken);

            _bundle = AssetBundle.LoadFromMemory(data);

            var root = _bundle.LoadAsset<GameObject>(_assetManager.GetEntry(_fileKey).BaseName);

            SetLoadContent(new ModelLoadResult
            {
                RootObject = root,
                InteractiveTransforms = new Transform[0],
                Materials = new Material[0],
                Animations = new AnimationClip[0],
            });
        }

        protected override void Cleanup()
        {
            if (_bundle != null)
            {
                _bundle.Unload(true);
                _bundle = null;
            }

            base.Cleanup();
        }

        [Serializable]
        public class Settings
        {
        }
    }
}
