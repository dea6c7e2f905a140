/*
 * A marker attribute with no members. It does not derive from EditHintAttributeBase, so it
 * produces no hint by itself.
 */
using System;

namespace ModestTree.Mellevo
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EditHintReadOnlyAttribute : Attribute
    {
    }
}
