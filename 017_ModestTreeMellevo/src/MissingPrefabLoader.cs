using System;
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Gives each attached handle its own clone of the injected "Content" prefab. No clone is
    /// shared between handles.
    /// </summary>
    public class MissingPrefabLoader : IAssetLoader
    {
        private readonly List<IAssetHandle> _references = new List<IAssetHandle>();
        private readonly Guid _targetKey;

        [Inject(Id = "Content")]
        public GameObject ContentValue { get; set; }

        public MissingPrefabLoader(Guid targetKey)
        {
            _targetKey = targetKey;
        }

        public Guid AssetKey
        {
            get { return _targetKey; }
        }

        public int ReferenceCount
        {
            get { return _references.Count; }
        }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        public bool IsCompatableWith(Type type)
        {
            return type.IsAssignableFrom(typeof(ModelLoadResult));
        }

        public void Attach(IAssetHandle handle)
        {
            _references.Add(handle);

            // A new instance is made for every Attach, so two handles never own the same scene
            // object.
            var clone = Object.Instantiate(ContentValue);
            var res = CreateResult(clone);
            // The clone is kept on the handle so that Detatch can destroy exactly this instance.
            handle.LoaderTag = clone;
            handle.SetContent(res);
            handle.SetIsLoading(false);
        }

        public void Detatch(IAssetHandle handle)
        {
            _references.Remove(handle);
            // Expects LoaderTag to still hold the GameObject set in Attach. The cast throws if
            // another value was put there.
            Object.Destroy((GameObject) handle.LoaderTag);
        }

        private ModelLoadResult CreateResult(GameObject gameObject)
        {
            var result = new ModelLoadResult
            {
                RootObject = gameObject,
            };

            var lTran = new List<Transform>();

            // Fills the list with every Transform under the clone, the root included.
            gameObject.GetComponentsInChildren(lTran);
            result.InteractiveTransforms = lTran.ToArray();
            
            return result;

        }
    }
}
