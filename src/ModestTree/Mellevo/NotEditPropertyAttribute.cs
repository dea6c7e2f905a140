/*
 * A marker attribute with no members for properties and fields.
 */
using System;

namespace ModestTree.Mellevo
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class NotEditPropertyAttribute : Attribute
    {
    }
}
