namespace ModestTree
{
    public static partial class BuildVersionHelper
    {
        /// <summary>
        /// The version of the product suite that a build ships in. This player ships on its own
        /// (its settings screen shows an empty suite version), so there is none: null, which the
        /// callers copy with NullSafeToString.
        /// </summary>
        public static BuildVersionInfo SuiteVersionInfo
        {
            get { return null; }
        }
    }
}
