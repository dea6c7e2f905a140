// Replacement of the DI container the program was written for: ProfileBlock, which marks a
// named stretch of work for a profiler inside a using block. No profiler is attached here, so
// it measures nothing; its end does nothing.
using System;

namespace Zenject
{
    public class ProfileBlock : IDisposable
    {
        static readonly ProfileBlock _instance = new ProfileBlock();

        public static ProfileBlock Start(string sampleName)
        {
            return _instance;
        }

        public static ProfileBlock Start(string sampleNameFormat, object obj)
        {
            return _instance;
        }

        public void Dispose()
        {
        }
    }
}
