/*
 * Stands in for an asset that can't be loaded and keeps no loading state of its own. Load only
 * remembers the request and finishes at once, and each CreateInstance returns the subclass's
 * MissingValue. Unload forgets the request, and returned instances are ignored unless a subclass
 * overrides ReturnInstanceImpl.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;

namespace ModestTree.Mellevo
{
    public abstract class MissingLoaderBase<T> : DisposableCollectorBase
        , IAssetLoader
    {
        private AssetRequest _request;
        public AssetRequest Request
        {
            get
            {
                return _request;
            }
        }
        /// <summary>
        /// Always default(T) here; unlike in FileLoaderBase, a subclass cannot override this
        /// placeholder.
        /// </summary>
        object IAssetLoader.LoadingValue
        {
            get
            {
                return default(T);
            }
        }
        protected abstract T MissingValue
        {
            get;
        }

        public  bool IsCompatableWith(Type type)
        {
            return IsCompatableWithImpl(type);
        }
        /// <summary>
        /// Completes synchronously without reading any data; the request is kept for its
        /// cancellation token and for the entry key used in error logs.
        /// </summary>
        public Task Load(AssetRequest request)
        {
            _request = request;
            return Task.CompletedTask;
        }

        public async Task<object> CreateInstance()
        {
            Log.Info("creating missing instance of {0} via {1}"
                , typeof(T).Name
                , GetType().Name);
            var startTime = DateTime.Now;

            object instance = default(T);
            try
            {
                // Uses the token of the request passed to Load, so Load must have run first.
                instance = await CreateInstanceImpl(_request.CancelSource.Token);
            }
            catch (Exception e)
            {
                Log.ErrorException("error creating instance from {0}".Fmt(_request.RequestedEntry.Key), e);
                throw;
            }
            var dt = (DateTime.Now - startTime).TotalSeconds;
            Log.Info("finished creating missing instance, took {0:0.00} seconds", dt);
            return instance;
        }

        public void Unload()
        {
            _request = null;
        }

        public void ReturnInstance(object instance)
        {
            Log.Info("freeing missing instance via {0}"
                , GetType().Name);
            var startTime = DateTime.Now;
            try
            {
                ReturnInstanceImpl((T)instance);
            }
            catch (Exception e)
            {
                Log.ErrorException("error returning instance of {0}".Fmt(_request.RequestedEntry.Key), e);
                throw;
            }
            var dt = (DateTime.Now - startTime).TotalSeconds;
            Log.Info("finished returning missing instance, took {0:0.00} seconds"
                , dt);
        }

        protected virtual Task<T> CreateInstanceImpl(CancellationToken cancel)
	    {
            return Task.FromResult(MissingValue);
        }

        protected virtual void ReturnInstanceImpl(T instance)
        {

        }
        /// <summary>
        /// Same assignability rule as FileLoaderBase: any requested type that a T can be assigned
        /// to is accepted, for example object for any T.
        /// </summary>
        protected virtual bool IsCompatableWithImpl(Type type)
        {
            return type.IsAssignableFrom(typeof(T));
        }
    }
}
