using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class BinaryAssetLoader<TLoaded, TResult> : FileLoaderBase<TResult>
    {
        protected SerializationManager _serializationManager;

        /// <summary>
        /// Holds the last loaded result; each CreateInstanceImpl call returns this same value until
        /// UnloadImpl resets it to default.
        /// </summary>
        TResult _cachedValue;

        [Inject]
        public void ConstructBinaryLoader(SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
        }

        protected override async Task LoadImpl(
            Guid referenceKey, CancellationToken cancel)
        {
            var bytes = await Request.ReadBytes(referenceKey, cancel);

            // Stops after the read, before deserializing or replacing the cached value.
            cancel.ThrowIfCancellationRequested();

            TLoaded loaded;
            using (var stream = new MemoryStream(bytes))
            {
                loaded = _serializationManager.DeserializeFromBinary<TLoaded>(stream, null);
            }

            // Caches the hook's output, not the raw deserialized value.
            _cachedValue = await OnBinaryLoaded(loaded, cancel);
        }

        protected override void UnloadImpl()
        {
            _cachedValue = default(TResult);
        }

        protected override Task<TResult> CreateInstanceImpl(CancellationToken cancel)
        {
            return Task.FromResult(_cachedValue);
        }

        /// <summary>
        /// Nothing to release, because instances are the shared cached value.
        /// </summary>
        protected override void ReturnInstanceImpl(TResult instance)
        {
        }

        protected virtual Task<TResult> OnBinaryLoaded(TLoaded value, CancellationToken cancelToken)
        {
            // The cast through object works only when the loaded value is already a TResult;
            // otherwise it throws InvalidCastException, so overrides must convert.
            return Task.FromResult((TResult)(object)value);
        }
    }
}
