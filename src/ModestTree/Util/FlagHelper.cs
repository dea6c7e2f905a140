using System;

namespace ModestTree.Util
{
    public static class FlagHelper
    {
        /// <summary>
        /// True when every bit of flag is set in value.
        /// </summary>
        public static bool IsSet<T>(T value, T flag) where T : Enum
        {
            var flagBits = Convert.ToUInt64(flag);
            return (Convert.ToUInt64(value) & flagBits) == flagBits;
        }
    }
}
