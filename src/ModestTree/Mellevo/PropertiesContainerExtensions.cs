/*
 * Provides Zenject extension methods that register the pieces of the property editing system.
 * Populators and decorators are bound as plain Type values or as tuples pairing a value type or
 * string id with a type, and each binding is restricted to the spawner that reads it. Property
 * editors are bound as memory pools identified by the editor type. The types an editor handles are
 * bound under the id "EditType", with a condition that hands them only to that same editor's pool.
 */
using System;
using ModestTree.Mellevo;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public static class PropertiesContainerExtensions
    {
        public static void BindEditPropertyPopulator<TValue, TPopulator>(this DiContainer container)
            where TPopulator : IEditPropertyPopulator
        {
            // Pairs the value type with its populator type; only EditPropertySpawner receives
            // these tuples.
            container.BindInstance(Tuple.Create(typeof(TValue), typeof(TPopulator))).WhenInjectedInto<EditPropertySpawner>();
        }

        public static void BindEditPropertyDecoratorForType<TDecorator, TValue>(this DiContainer container)
            where TDecorator : IEditPropertyDecorator
        {
            // Pairs a value type with a decorator type for EditPropertyDecoratorSpawner.
            container.BindInstance(Tuple.Create(typeof(TValue), typeof(TDecorator))).WhenInjectedInto<EditPropertyDecoratorSpawner>();
        }

        public static void BindEditPropertyDecoratorForId<TDecorator>(this DiContainer container, string id)
            where TDecorator : IEditPropertyDecorator
        {
            // Same as the type-based binding, but keyed by a string id, so the spawner receives
            // tuples of both shapes.
            container.BindInstance(Tuple.Create(id, typeof(TDecorator))).WhenInjectedInto<EditPropertyDecoratorSpawner>();
        }

        public static void BindGlobalEditPropertyDecorator<T>(this DiContainer container)
            where T : IEditPropertyDecorator
        {
            // No condition - they will be added to all properties
            container.BindInstance(typeof(T)).WhenInjectedInto<EditPropertyDecoratorSpawner>();
        }

        public static void BindEditPropertyDecoratorPool<TDecorator, TDecoratorPool>(this DiContainer container)
            where TDecorator : IEditPropertyDecorator
            where TDecoratorPool : IEditPropertyDecoratorPool
        {
            // Exposes the pool under IEditPropertyDecoratorPool, so decorator pools can be
            // resolved by that interface.
            container.BindMemoryPoolCustomInterface<IEditPropertyDecorator, TDecoratorPool, IEditPropertyDecoratorPool>(true)
                .To<TDecorator>();
        }

        // For any poolable PropertyEditor instance, any IProperty that derives from 'TEditType' will create instance(s) of that property editor
        public static void BindEditTypeToEditor<TEditor, TEditType>(this DiContainer container)
            where TEditor : PropertyEditor
        {
            container.BindEditTypesToEditor<TEditor>(typeof(TEditType));
        }

        public static void BindEditTypesToEditor<TEditor>(this DiContainer container, params Type[] editTypes)
            where TEditor : PropertyEditor
        {
            // Each edit type becomes its own instance binding, so an editor can collect several
            // types, as the list editor does.
            foreach (var editType in editTypes)
            {
                container.BindInstance(editType).WithId("EditType").When(
                    r =>
                    {
                        // Matches only an injection into a PropertyEditorPool whose parent
                        // context's identifier is TEditor; this lines up with the
                        // WithId(editorType) in BindPropertyEditor, so each editor's pool receives
                        // only its own edit types.
                        if (r.ObjectType != null
                            && r.ObjectType.DerivesFromOrEqual<PropertyEditorPool>()
                            && r.ParentContext.Identifier == typeof(TEditor))
                        {
                            return true;
                        }

                        return false;
                    });
            }
        }

        public static void BindPropertyEditorAndEditType<TEditor, TEditType>(
            this DiContainer container, string id = null, bool customHorizontalLabel = false)
            where TEditor : PropertyEditor
        {
            // Binds the editor's pool first and then the type it edits.
            BindPropertyEditor<TEditor>(container, id, customHorizontalLabel);
            BindEditTypeToEditor<TEditor, TEditType>(container);
        }

        public static void BindPropertyEditor<TEditor>(
            this DiContainer container, string id = null, bool customHorizontalLabel = false)
            where TEditor : PropertyEditor
        {
            BindPropertyEditor(container, typeof(TEditor), id, customHorizontalLabel);
        }

        public static void BindPropertyEditor(
            this DiContainer container, Type editorType, string id = null, bool customHorizontalLabel = false)
        {
            Assert.That(editorType.DerivesFrom<PropertyEditor>(),
                "Expected type '{0}' to derive from 'PropertyEditor'", editorType);

            // The pool is identified by the editor type and gets id, editorType and
            // customHorizontalLabel as factory arguments.
            container.BindMemoryPool<PropertyEditor, PropertyEditorPool>()
                .WithId(editorType)
                .WithFactoryArguments(id, editorType, customHorizontalLabel)
                .To(editorType);

            // Resolves that same pool by its editor-type id and passes it to
            // PropertyEditorPoolRegistry, so the registry receives one pool for each
            // BindPropertyEditor call.
            container.Bind<PropertyEditorPool>().FromResolve(editorType)
                .WhenInjectedInto<PropertyEditorPoolRegistry>();
        }
    }
}
