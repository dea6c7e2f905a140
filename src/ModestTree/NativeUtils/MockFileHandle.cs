/*
 * Wraps a fixed path as a file handle whose close does nothing. Code that expects a save handle
 * can therefore run without a native one.
 */
using System.Threading.Tasks;

namespace ModestTree.NativeUtils
{
    public class MockFileHandle : INativeFileHandle
    {
        private readonly string _filePath;

        public MockFileHandle(string filePath)
        {
            _filePath = filePath;
        }
        
        public string Path { get { return _filePath; } }
        
        public Task CloseAsync()
        {
            return Task.CompletedTask;
        }
    }
}
