/*
 * Loads a file as XML content. Load reads the text for the loader's file key from the asset
 * manager and deserializes it as T with the serialization manager that ConstructXmlLoader stores.
 * It passes the object through OnXmlLoaded and publishes the result with SetLoadContent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Assertions;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class XmlAssetLoader<T> : FileLoaderBase
    {
        object _cachedValue;
        int _referenceCount;

        protected SerializationManager _serializationManager
        {
            get;
            private set;
        }

        [Inject]
        public void ConstructXmlLoader(SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
        }

        protected override void Cleanup()
        {
            _cachedValue = null;
            base.Cleanup();
        }

        public override bool IsCompatableWith(Type type)
        {
            // This matches when the requested type is T or one of T's base types or interfaces, so
            // a request for object accepts any T.
            return type.IsAssignableFrom(typeof(T));
        }

        protected override async Task Load(CancellationToken cancelToken)
        {
            try
            {
                // The content is cleared first so the previous result is not visible while the
                // read is in progress.
                SetLoadContent(null);

                var text = await _assetManager.ReadText(_fileKey, cancelToken);
                var sceneObjectData = _serializationManager.DeserializeFromXml<T>(text);
                _cachedValue = await OnXmlLoaded(sceneObjectData, cancelToken);
                SetLoadContent(_cachedValue);
            }
            catch
            {
                // On failure the content is left null and the exception still reaches the caller.
                SetLoadContent(null);
                throw;
            }
        }

        /// <summary>
        /// By default the deserialized value passes through unchanged; subclasses override this to
        /// build a different result.
        /// </summary>
        protected virtual Task<object> OnXmlLoaded(T value, CancellationToken cancelToken)
        {
            return Task.FromResult<object>(value);
        }
    }
}
