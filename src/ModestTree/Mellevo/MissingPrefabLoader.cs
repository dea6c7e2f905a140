using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Gives each attached handle its own clone of the injected "Content" prefab. No clone is
    /// shared between handles.
    /// </summary>
    public class MissingPrefabLoader : MissingLoaderBase<ModelLoadResult>
    {
        [Inject(Id = "Content")]
        public GameObject ContentValue { get; set; }

        /// <summary>
        /// Not given out: every instance is a clone of its own, made below.
        /// </summary>
        protected override ModelLoadResult MissingValue
        {
            get { return null; }
        }

        protected override Task<ModelLoadResult> CreateInstanceImpl(CancellationToken cancel)
        {
            // A new instance is made for every handle, so two handles never own the same scene
            // object.
            var clone = Object.Instantiate(ContentValue);
            return Task.FromResult(CreateResult(clone));
        }

        protected override void ReturnInstanceImpl(ModelLoadResult instance)
        {
            // Destroys exactly the clone made for the handle that gives it back.
            Object.Destroy(instance.RootObject);
        }

        private ModelLoadResult CreateResult(GameObject gameObject)
        {
            var result = new ModelLoadResult
            {
                RootObject = gameObject,
            };

            var transforms = new List<Transform>();

            // Fills the list with every Transform under the clone, the root included.
            gameObject.GetComponentsInChildren(transforms);
            result.InteractiveTransforms = transforms.ToArray();
            
            return result;

        }
    }
}
