using System;

namespace ModestTree.Util
{
    /// <summary>
    /// Marks code that is only reached by reflection (e.g. serializer types made through the
    /// container), so that code stripping keeps it.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
