/*
 * Registers UiGenericControlFactory and binds a UI factory under each Id its properties ask for,
 * so resolving it gives an instance with those properties filled.
 */
using Zenject;

namespace ModestTree.Util
{
    public class UiGenericControlFactoryInstaller : Installer<UiGenericControlFactoryInstaller>
    {
        [Inject]
        public UiGenericControlFactoryInstaller()
        {
        }

        public override void InstallBindings()
        {
            // AsSingle gives every resolution of UiGenericControlFactory in this container the
            // same instance.
            Container.Bind<UiGenericControlFactory>().AsSingle();

            // WhenInjectedInto limits this binding to injections into UiGenericControlFactory.
            Container.BindUiFactory("VerticalLayoutGroup", "VerticalLayoutGroup")
                .WhenInjectedInto<UiGenericControlFactory>();
                
            // The Id and second argument differ here, as they do for Button below.
            Container.BindUiFactory("List", "List_SingleFileSelection")
                    .WhenInjectedInto<UiGenericControlFactory>();

            Container.BindUiFactory("Text", "Text")
                    .WhenInjectedInto<UiGenericControlFactory>();

            Container.BindUiFactory("ScrollPanel", "ScrollPanel")
                    .WhenInjectedInto<UiGenericControlFactory>();

            Container.BindUiFactory("Tree", "Tree")
                    .WhenInjectedInto<UiGenericControlFactory>();

            Container.BindUiFactory("InputField", "InputField")
                    .WhenInjectedInto<UiGenericControlFactory>();

            Container.BindUiFactory("Dropdown", "Dropdown")
                    .WhenInjectedInto<UiGenericControlFactory>();

            Container.BindUiFactory("Button", "Button_Dark_Round")
                    .WhenInjectedInto<UiGenericControlFactory>();
        }
    }
}
