using System;
using Zenject;

namespace ModestTree.Mellevo
{
    // Note that unlike IDynamicUiConditionPredicate, this should not be used with the container
    // in most cases, since memory pools will delete and re-add EditPropertyDecorators as they are used
    // in order to preserve instantiation restrictions when using InstantiateOnPropertySetter
    public interface IEditPropertyDecorator
    {
        EditProperty EditProperty { get; }

        void Despawn();
        void Update();
        void Initialize();

        void OnSpawned(EditProperty editProperty, PropertyEditor editor);
        void OnDespawned();
    }

    /// <summary>
    /// Spawns decorators by concrete type; TrySpawn may return null when the decorator does not
    /// apply.
    /// </summary>
    public interface IEditPropertyDecoratorPool : IMemoryPool<EditProperty, PropertyEditor, IEditPropertyDecorator>
    {
        Type ConcreteType { get; }
        IEditPropertyDecorator TrySpawn(EditProperty property, PropertyEditor editor);
    }
}
