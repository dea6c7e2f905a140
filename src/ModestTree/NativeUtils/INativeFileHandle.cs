using System.Threading.Tasks;

namespace ModestTree.NativeUtils
{
    /// <summary>
    /// Wrapper interface around the object given by Native File Browser
    /// Created this so that mocks used for automated testing could also be created
    /// </summary>
    public interface INativeFileHandle
    {
        /// <summary>
        /// The location that was picked.
        /// </summary>
        string Path { get; }
        /// <summary>
        /// Call this when finished with the file so the native side can release it.
        /// </summary>
        Task CloseAsync();
    }
}
