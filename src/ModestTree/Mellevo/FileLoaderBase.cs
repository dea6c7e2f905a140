/*
 * Wraps a loader's type-specific steps with logging, timing and state checks. Load binds the
 * loader to a request and runs LoadImpl, CreateInstance produces values only once loading has
 * succeeded, ReturnInstance hands values back, and Unload clears the loaded state so the loader
 * can load again. Each step logs its duration, and any failure is logged and then rethrown.
 * Subclasses read their data through Request and cache it between Load and Unload.
 */
using ModestTree;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace ModestTree.Mellevo
{
    public abstract class FileLoaderBase<T> : DisposableCollectorBase
        , IAssetLoader
    {
        private AssetRequest _request;
        private bool _isLoading;
        private bool _isLoaded;

        public AssetRequest Request
        {
            get
            {
                return _request;
            }
        }

        /// <summary>
        /// Exposes the protected, overridable LoadingValue through the interface; it is default(T)
        /// unless a subclass supplies a placeholder.
        /// </summary>
        object IAssetLoader.LoadingValue
        {
            get
            {   
                return LoadingValue;
            }
        }

        public bool IsCompatableWith(Type type)
        {
            return IsCompatableWithImpl(type);
        }

        public async Task Load(AssetRequest request)
        {
            Log.Info("[Assets] Loading {0} from {1} via {2}"
                , typeof(T).Name
                , request.RequestedEntry.Key
                , GetType().Name);
            var startTime = DateTime.Now;

            Assert.That(!_isLoading && !_isLoaded && request != null);

            // The request is stored before LoadImpl runs because subclasses read their data
            // through Request inside LoadImpl.
            _request = request;
            _isLoading = true;
            try
            {
                await LoadImpl(_request.RequestedEntry.Key, _request.CancelSource.Token);
                // Set only when LoadImpl finishes without throwing. Because the finally block
                // clears _isLoading either way, a failed load leaves the loader neither loading
                // nor loaded, so Load can be tried again.
                _isLoaded = true;
            }
            catch (Exception e)
            {
                Log.ErrorException(string.Format("[Assets] Error loading asset key: '{0}'", _request.RequestedEntry.Key), e);
                throw;
            }
            finally
            {
                _isLoading = false;
            }
            // Wall-clock duration in seconds, logged to two decimals, so 1.237 seconds appears as
            // 1.24.
            var dt = (DateTime.Now - startTime).TotalSeconds;
            Log.Info("[Assets] Finished loading {0}, took {1:0.00} seconds"
                , _request.RequestedEntry.Key
                , dt);
        }
        protected virtual T LoadingValue
        {
            get
            {
                return default(T);
            }
        }
        /// <summary>
        /// True when a T can be assigned to the requested type: with T as Sprite, requests for
        /// Sprite or UnityEngine.Object match, while a request for Texture2D does not.
        /// </summary>
        protected virtual bool IsCompatableWithImpl(Type type)
        {
            return type.IsAssignableFrom(typeof(T));
        }
        protected abstract Task LoadImpl(Guid referenceKey, CancellationToken cancel);
        public async Task<object> CreateInstance()
        {
            // CreateInstance requires a completed Load that has not since been unloaded.
            Assert.That(_isLoaded);
            Log.Info("[Assets] Creating instance of {0} from {1} via {2}"
                , typeof(T).Name
                , _request.RequestedEntry.Key
                , GetType().Name);
            var startTime = DateTime.Now;

            object instance = default(T);
            try
            {
                instance = await CreateInstanceImpl(_request.CancelSource.Token);
            }
            catch (Exception e)
            {
                Log.ErrorException("[Assets] Error creating instance from {0}".Fmt(_request.RequestedEntry.Key), e);
                throw;
            }
            var dt = (DateTime.Now - startTime).TotalSeconds;
            Log.Info("[Assets] Finished creating instance of {0}, took {1:0.00} seconds"
                , _request.RequestedEntry.Key
                , dt);
            return instance;
        }
        protected abstract Task<T> CreateInstanceImpl(CancellationToken cancel);

        public void Unload()
        {
            Log.Info("[Assets] Unloading {0} via {1}"
                , _request.RequestedEntry.Key
                , GetType().Name);
            var startTime = DateTime.Now;
            try
            {
                UnloadImpl();
                var dt = (DateTime.Now - startTime).TotalSeconds;
                Log.Info("[Assets] Finished unloading {0}, took {1:0.00} seconds"
                    , _request.RequestedEntry.Key
                    , dt);
            }
            catch (Exception e)
            {
                Log.ErrorException("[Assets] Error unloading {0}".Fmt(_request.RequestedEntry.Key), e);
                throw;
            }
            finally
            {
                // Cleared in finally so the loader counts as unloaded even if UnloadImpl throws;
                // _request stays set, and Load's assertion then allows a new load.
                _isLoaded = false;
            }
        }
        protected abstract void UnloadImpl();

        public void ReturnInstance(object instance)
        {
            Log.Info("[Assets] Freeing instance of {0} via {1}"
                , _request.RequestedEntry.Key
                , GetType().Name);
            var startTime = DateTime.Now;
            try
            {
                // A value that isn't a T throws InvalidCastException here, which is logged and
                // rethrown like any other failure.
                ReturnInstanceImpl((T)instance);
            }
            catch (Exception e)
            {
                Log.ErrorException("[Assets] Error returning instance of {0}".Fmt(_request.RequestedEntry.Key), e);
                throw;
            }
            var dt = (DateTime.Now - startTime).TotalSeconds;
            Log.Info("[Assets] Finished returning instance of {0}, took {1:0.00} seconds"
                , _request.RequestedEntry.Key
                , dt);
        }
        protected abstract void ReturnInstanceImpl(T instance);
    }
}
