using ModestTree.Dalrelor.Internal;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    // Represents a general element in the UI
    // Provides name (similar to UnityEngine.Object)
    // Wrapper around a GameObject and it's components
    // You can directly access the GameObject or Transform property
    public interface IMgElementBase
    {
        MgElementImpl Impl
        {
            get;
        }

        /// <summary>
        /// Lowercase names match those on Unity's Object and Component, so a MonoBehaviour fulfils
        /// these members without extra code.
        /// </summary>
        string name
        {
            get;
            set;
        }

        GameObject gameObject
        {
            get;
        }

        Transform transform
        {
            get;
        }

        bool enabled
        {
            get;
            set;
        }
    }
}
