/*
 * Registers UiGenericControlFactory as one shared instance and binds one IUiFactory for each id
 * its properties ask for, each binding limited by WhenInjectedInto to that class.
 */
using System.Collections.Generic;
using UnityEngine;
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
            Container.Bind<UiGenericControlFactory>().AsSingle();

            // The first name must match an Inject Id in UiGenericControlFactory, or that property
            // finds no binding.
            Container.BindUiFactory("VerticalLayoutGroup", "VerticalLayoutGroup").WhenInjectedInto<UiGenericControlFactory>();
            // Here the second name differs from the id, so the List property gets the
            // "List_SingleFileSelection" control.
            Container.BindUiFactory("List", "List_SingleFileSelection").WhenInjectedInto<UiGenericControlFactory>();
            Container.BindUiFactory("Text", "Text").WhenInjectedInto<UiGenericControlFactory>();
            Container.BindUiFactory("ScrollPanel", "ScrollPanel").WhenInjectedInto<UiGenericControlFactory>();
            Container.BindUiFactory("Tree", "Tree").WhenInjectedInto<UiGenericControlFactory>();
            Container.BindUiFactory("InputField", "InputField").WhenInjectedInto<UiGenericControlFactory>();
            Container.BindUiFactory("Dropdown", "Dropdown").WhenInjectedInto<UiGenericControlFactory>();

            // Button likewise gets a differently named control, "Button_Dark_Round".
            Container.BindUiFactory("Button", "Button_Dark_Round").WhenInjectedInto<UiGenericControlFactory>();
        }
    }
}
