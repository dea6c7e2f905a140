using System;

namespace ModestTree.Util
{
    // This attribute defines an object as a ui widget, so that when code-generation
    // is performed we can create a data object to interact with the control
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = false)]
    public class UiTagRegistryAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = false)]
    public class UiTagRootSizeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = false)]
    public class UiTagRootAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = false)]
    public class UiTagAttribute : Attribute
    {
        /// <summary>
        /// Id and Placeholders are stored as given; the optional flag defaults to false.
        /// </summary>
        public readonly string Id;
        public readonly string[] Placeholders;

        public UiTagAttribute() : this((string)null) { }

        public UiTagAttribute(string id)
        {
            Id = id;
            Placeholders = new string[0];
        }

        public UiTagAttribute(string id, params string[] placeholders)
        {
            Id = id;
            Placeholders = placeholders;
        }

        public bool IsOptional
        {
            get;
            set;
        }
    }
}
