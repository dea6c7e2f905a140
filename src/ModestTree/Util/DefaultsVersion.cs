using System;

namespace ModestTree.Util
{
    /// <summary>
    /// The defaults version of the lesson being played: set when its publish data is read and
    /// cleared when it is left. Templates built from defaults are rebuilt when it changes.
    /// </summary>
    public static class DefaultsVersion
    {
        static int? _currentValue;

        public static int GetCurrentValue()
        {
            if (!_currentValue.HasValue)
            {
                throw new InvalidOperationException("The defaults version has not been set");
            }
            return _currentValue.Value;
        }

        public static void SetCurrentValue(int? value)
        {
            _currentValue = value;
        }
    }
}
