using UniRx;
using System;

namespace ModestTree.Mellevo
{
    // Purpose of this class is to provide a custom getter/setter for the DefaultValueDecorator
    // Some more details:
    // When a FallbackProperty is set by the user, it will immediately set the value
    // on it's parent object, and do the same all the way up the chain.
    // its important to note that the 3rd to last parameter of the setter
    // will be true, which will prevent the setter of this instance from being
    // recursively called (because the values are actually coming from us, not a child property)
    // Another important note is that IFallbackProperty's parents don't know about
    // the existence of any child IFallbackProperties, until after the value was set
    // You can reset the value back to the fallback value using DeletePropertySetter
    // However this only resets this property so if it also has IFallbackProperty parent
    // which also has its value set, it will just end up setting its parent to its
    // fallback value and then inherit from it.
    // Also note that, downwards (the children), we don't actually change the default value
    // or set them, since they can ask us for what it is.  So we just return from our getter
    // the result of our parent's IFallbackProperty getter
    // The main reason this strategy is used over, for example, attempting to set the properties
    // value from the ValueEditor, is that sometimes this property might not even have a ValueEditor
    // (for example, for a SceneObject)
    // Another reason it is needed, is that by doing it this way, you can serialize what
    // the value actually is, instead of having to store a separate value which is inaccessible
    public interface IFallbackProperty
    {
        /// <summary>
        /// Type that the fallback value and the undoable value share.
        /// </summary>
        Type ValueType { get; }

        /// <summary>
        /// False means the value is inherited from the closest defined parent through
        /// FallbackValue.
        /// </summary>
        bool IsValueDefined { get; }

        // Can throw an exception if you try to set it while
        // this property is not defined, and has no parents that are defined
        object UndoableValue { get; set; }

        // Gets the closest available fallback value
        // Always returns some value since the elements involved have to be properly initialized
        object FallbackValue { get; }

        /// <summary>
        /// Emits the fallback value as it changes, letting children whose own value is undefined
        /// refresh.
        /// </summary>
        IObservableRx<object> FallbackStream { get; }

        // This will return the closest IFallbackProperty value parent
        // that has a defined value, or null if all parents are undefined
        IFallbackProperty Parent { get; }

        // Returns the top-most element in the stack of IFallbackProperty
        // the result from this could be null, or an instance of IFallbackProperty where
        // Value is null
        IFallbackProperty FindRoot();
    }
}
