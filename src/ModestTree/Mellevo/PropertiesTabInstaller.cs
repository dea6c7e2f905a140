/*
 * Installs the bindings for the Properties tab window. It registers one editor per edited type,
 * plus editors with no edit type and editors for nullable values and lists, together with the UI
 * factories and pools they use. It also registers the editor, property and decorator spawners,
 * three decorators attached to every property along with their pools, and a serializer for the
 * tab. Each opened window goes through PropertyTabFacade.Factory, which builds the facade inside
 * its own subcontainer using SubInstaller.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.DorriZa;
using UnityEngine;
using ModestTree.Util;
using Zenject;
using UniRx;

namespace ModestTree.Mellevo
{
    public class PropertiesTabInstaller : Installer<PropertiesTabInstaller>
    {
        public const string WindowId = "Properties";
        public const string WindowTitle = "$|TAB_PROPERTIES|";

        public override void InstallBindings()
        {
            // Pooled property editors are kept under this inactive root; the binding is limited to
            // PropertyEditorPool.
            Container.BindMemoryPoolInactiveRoot("PropertyEditorPools").WhenInjectedInto<PropertyEditorPool>();

            // Editors bound without an edit type get a pool but are never picked by the type of
            // the value being edited.
            Container.BindPropertyEditor<DisplayOnlyPropertyEditor>();
            Container.BindPropertyEditorAndEditType<StringPropertyEditor, string>();
            Container.BindPropertyEditorAndEditType<PrimitivePropertyEditor<byte>, byte>();
            Container.BindPropertyEditorAndEditType<IntPropertyEditor, int>();
            Container.BindPropertyEditorAndEditType<FloatPropertyEditor, float>();
            Container.BindPropertyEditor<EnumPropertyEditor>();
            Container.BindPropertyEditorAndEditType<BooleanPropertyEditor, bool>();
            Container.BindPropertyEditorAndEditType<DoublePropertyEditor, double>();
            Container.BindPropertyEditorAndEditType<MultiCoordEditor, MultiCoord>();
            Container.BindPropertyEditorAndEditType<Vector3Editor, Vector3>();
            Container.BindPropertyEditorAndEditType<IntVector2Editor, IntVector2>();
            Container.BindPropertyEditorAndEditType<Vector2Editor, Vector2>();
            Container.BindPropertyEditorAndEditType<QuaternionEditor, Quaternion>();
            Container.BindPropertyEditorAndEditType<ColorPropertyEditor, Color>();

            Container.BindPropertyEditor<NullableValuePropertyEditor>();
            // Registers the open generic Nullable<> definition rather than any closed nullable
            // type.
            Container.BindEditTypesToEditor<NullableValuePropertyEditor>(typeof(Nullable<>));
            Container.BindUiFactory("PropertyControls@NullableValue")
                .WhenInjectedInto<NullableValuePropertyEditor>();

            // The second argument, true, is passed to the pool as customHorizontalLabel.
            Container.BindPropertyEditor<ObjectEditor>(null, true);

            Container.BindInterfacesAndSelfTo<PropertyCommonSettings>().AsSingle();
            Container.BindUiFactory("PropertyControls@CommonSettings")
                .WhenInjectedInto<PropertyCommonSettings>();

            Container.BindPropertyEditor<HorizontalLabelPropertyEditor>(null, true);
            Container.BindPropertyEditor<VerticalLabelPropertyEditor>(null, true);

            Container.Bind<PropertyEditorSpawner>().AsSingle();
            Container.Bind<PropertyEditorPoolRegistry>().AsSingle();

            Container.BindMemoryPool<EditProperty, EditProperty.Pool>();

            ContextsInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<PropertyWindowManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<PropertiesSplitPanelManager>().AsSingle();
            Container.BindMemoryPool<PropertiesSplitPanel, PropertiesSplitPanel.Pool>();
            Container.BindMemoryPoolInactiveRoot("PropertiesSplitPanels")
                .WhenInjectedInto<PropertiesSplitPanel.Pool>();

            // Each facade is built in its own subcontainer, and SubInstaller fills it, so the
            // singles inside are per tab rather than shared.
            Container.BindFactory<PropertyTabFacade, PropertyTabFacade.Factory>()
                .FromSubContainerResolve().ByInstaller<SubInstaller>()
                .WithDefaultGameObjectParent("PropertyTabFacade");

            // Calls Create on each request, so every window with this id gets a new facade.
            DockRootInstaller.BindWindowFactory(Container, WindowId, WindowTitle)
                .FromResolveGetter<PropertyTabFacade.Factory>(x => x.Create());

            // PropertyEditor factories
            Container.Bind<PropertyUiFactories>().AsSingle();
            // This string is supplied only to PropertyUiFactories.
            Container.BindInstance("PropertyControls").WhenInjectedInto<PropertyUiFactories>();
            Container.BindMemoryPool<ObjectEditorCategoryGroupHandler, ObjectEditorCategoryGroupHandler.Pool>();
            Container.BindMemoryPool<CommonPropertyEditorHandler, CommonPropertyEditorHandler.Pool>();

            Container.BindUiFactory("PropertyControls@CategoryGroup")
                .WhenInjectedInto<ObjectEditorCategoryGroupHandler>();

            Container.Bind<EditPropertySpawner>().AsSingle();

            Container.Bind<EditPropertyDecoratorSpawner>().AsSingle();
            Container.Bind<EditPropertyDecoratorManager>().AsSingle();
            Container.Bind<IEditableTypeInfoProvider>().To<StandardEditableTypeInfoProvider>().AsSingle();

            // Global decorators
            Container.BindGlobalEditPropertyDecorator<ContextMenuPropertyDecorator>();
            // Global decorators are attached to every property, and each one also gets a pool
            // binding below.
            Container.BindGlobalEditPropertyDecorator<ComplexityShowAndHideDecorator>();
            Container.BindGlobalEditPropertyDecorator<CopyPasteValueDecorator>();

            Container.BindEditPropertyDecoratorPool<CopyPasteValueDecorator, CopyPasteValueDecorator.Pool>();
            Container.BindEditPropertyDecoratorPool<ComplexityShowAndHideDecorator, ComplexityShowAndHideDecorator.Pool>();
            Container.BindEditPropertyDecoratorPool<ContextMenuPropertyDecorator, ContextMenuPropertyDecorator.Pool>();

            InstallListEditor();

            // Registers the serializer for PropertyTabFacade under the name "PropertyTab" with the
            // given numeric id.
            Container.InstallSerializer<PropertyTabFacade, WindowSerializer>("PropertyTab", 952496633);

            // Used by CopyPasteValueDecorator to decide which value types can be copied and
            // pasted.
            Container.Bind<PropertyDecoratorClipboardHelper>().AsSingle();
        }

        void InstallListEditor()
        {
            // The row and list UI factories are each limited to the class that builds that part of
            // the list editor.
            Container.BindUiFactory("PropertyControls@ListRow")
                .WhenInjectedInto<ListPropertyEditorRowController>();

            Container.BindUiFactory("PropertyControls@List")
                .WhenInjectedInto<ListPropertyEditor>();

            Container.BindMemoryPool<ListPropertyEditorRowController, ListPropertyEditorRowController.Pool>();

            Container.BindPropertyEditor<ListPropertyEditor>(null, true);
            // The list editor handles List<>, IReadOnlyList<> and UndoableList<> properties.
            Container.BindEditTypesToEditor<ListPropertyEditor>(typeof(List<>), typeof(IReadOnlyList<>), typeof(UndoableList<>));

            // Bound with the string id only and no edit type, so it is not picked by value type.
            Container.BindPropertyEditor<StandardObjectReferenceEditor>("StandardObjectReferenceEditor");
        }

        /// <summary>
        /// Runs inside each tab's subcontainer, so the facade, view and controller are single per
        /// tab.
        /// </summary>
        class SubInstaller : Installer<SubInstaller>
        {
            public override void InstallBindings()
            {
                Container.Bind<PropertyTabFacade>().AsSingle();
                Container.BindUiFactory("PropertiesTab@PropertiesScrollPanel")
                    .WhenInjectedInto<PropertyTabView>();
                // Binding the view as IDisposable lets the subcontainer dispose it along with the
                // other disposables.
                Container.Bind<IDisposable, PropertyTabView>().To<PropertyTabView>().AsSingle();
                Container.BindInterfacesAndSelfTo<PropertyTabController>().AsSingle();
                // Sets the controller's execution order to 100 among the subcontainer's ordered
                // callbacks.
                Container.BindExecutionOrder<PropertyTabController>(100);
            }
        }
    }
}
