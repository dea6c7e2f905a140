/*
 * Marker attribute with no members, allowed only on properties.
 */
using System;

namespace ModestTree.Util
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializePropertyAttribute : Attribute
    {
    }
}
