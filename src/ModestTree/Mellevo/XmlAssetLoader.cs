/*
 * Reads an asset as XML text, deserializes it as TLoaded and turns it into a TResult through
 * OnXmlLoaded. It caches that result and returns it for every instance until unloading resets it
 * to default.
 */
using ModestTree.Util;
using System;
using System.Threading;
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Mellevo
{
    public class XmlAssetLoader<TLoaded, TResult> : FileLoaderBase<TResult>
    {
        protected SerializationManager _serializationManager;
        private TResult _cachedValue;

        [Inject]
        public void ConstructXmlLoader(SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
        }

        protected override async Task LoadImpl(Guid referenceKey, CancellationToken cancel)
        {
            string xml = await Request.ReadText(referenceKey, cancel);
            string id = "Xml Asset Loader Id {0}".Fmt(referenceKey);
            TLoaded loadedValue = _serializationManager.DeserializeFromXml<TLoaded>(xml, null, id);
            _cachedValue = await OnXmlLoaded(loadedValue, cancel);
        }
        protected override void UnloadImpl()
        {
            _cachedValue = default(TResult);
        }
        protected override Task<TResult> CreateInstanceImpl(CancellationToken cancel)
        {
            return Task.FromResult(_cachedValue);
        }
        protected override void ReturnInstanceImpl(TResult instance)
        {

        }

        /// <summary>
        /// By default the loaded value is cast through object, which works only when TLoaded
        /// already is a TResult, for example when both are the same type. Otherwise this throws
        /// InvalidCastException; a subclass can override the method to convert instead.
        /// </summary>
        protected virtual Task<TResult> OnXmlLoaded(TLoaded value, CancellationToken cancelToken)
        {
            return Task.FromResult((TResult)(object)value);
        }
    }
}
