using System;
using System.Threading.Tasks;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Loads the entry of one request once, then gives each handle of the request an instance.
    /// </summary>
    public interface IAssetLoader
        : IDisposable
    {
        /// <summary>
        /// What a handle shows until its instance is made.
        /// </summary>
        object LoadingValue { get; }

        bool IsCompatableWith(Type type);

        Task Load(AssetRequest request);

        Task<object> CreateInstance();

        void Unload();

        void ReturnInstance(object instance);
    }
}
