using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// Engine log messages that match one of these patterns are expected (e.g. while XR starts)
    /// and are not to be taken for errors of the program.
    /// </summary>
    public static class UnityLogObserver
    {
        static readonly List<string> _ignorePatterns = new List<string>();

        public static void AddIgnorePatterns(IEnumerable<string> patterns)
        {
            lock (_ignorePatterns)
            {
                _ignorePatterns.AddRange(patterns);
            }
        }

        public static void RemoveIgnorePatterns(IEnumerable<string> patterns)
        {
            lock (_ignorePatterns)
            {
                foreach (var pattern in patterns)
                {
                    _ignorePatterns.Remove(pattern);
                }
            }
        }
    }
}
