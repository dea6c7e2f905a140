/*
 * Reads an asset as text and returns the cached string for every instance, offering "Loading..."
 * as its loading placeholder.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class TextAssetLoader : FileLoaderBase<string>
    {
        private string _cachedValue;

        protected override string LoadingValue
        {
            get
            {
                return "Loading...";
            }
        }
        protected override async Task LoadImpl(Guid referenceKey, CancellationToken cancel)
        {
            _cachedValue = await Request.ReadText(referenceKey, cancel);
        }
        /// <summary>
        /// Dropping the reference is all that unloading needs, since the loader holds nothing but
        /// the string.
        /// </summary>
        protected override void UnloadImpl()
        {
            if (_cachedValue != null)
            {
                _cachedValue = null;
            }
        }

        protected override Task<string> CreateInstanceImpl(CancellationToken cancel)
        {
            return Task.FromResult(_cachedValue);
        }
        /// <summary>
        /// Instances are the shared cached string, so there is nothing to give back.
        /// </summary>
        protected override void ReturnInstanceImpl(string instance)
        {

        }
    }
}
