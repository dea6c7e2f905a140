/*
 * Marks a property or field as editable and can give it a Name.
 */
using System;

namespace ModestTree.Mellevo
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EditPropertyAttribute : Attribute
    {
        public string Name
        {
            get;
            set;
        }
    }
}
