/*
 * Registers with the Zenject container, through UiObjectBuilderFactory.AddBinding, the builder
 * type to use for each element kind name. Zenject calls InstallBindings when the installer is
 * installed.
 */
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// Maps each element kind name used in imported descriptions to its builder.
    /// </summary>
    public class UiImporterMguiInstaller : Installer<UiImporterMguiInstaller>
    {
        /// <summary>
        /// Zenject builds the installer through this parameterless constructor; Container comes
        /// from the Installer base.
        /// </summary>
        [Inject]
        public UiImporterMguiInstaller()
        {
        }

        public override void InstallBindings()
        {
            // These names must match the kind names in the descriptions; an unmapped kind has no
            // builder here.
            UiObjectBuilderFactory.AddBinding<UiValueBuilder>(Container, "value");

            // Several kind names differ from their builder's class name, such as spritetransition
            // for UiSpriteStateBuilder and colortransition for UiColorBlockBuilder. When tracing a
            // kind, search by the string, not the class.
            UiObjectBuilderFactory.AddBinding<UiSpriteBuilder>(Container, "sprite");
            UiObjectBuilderFactory.AddBinding<UiSpriteStateBuilder>(Container, "spritetransition");
            UiObjectBuilderFactory.AddBinding<UiColorBuilder>(Container, "color");
            UiObjectBuilderFactory.AddBinding<UiColorBlockBuilder>(Container, "colortransition");

            UiObjectBuilderFactory.AddBinding<UiButtonBuilder>(Container, "button");
            UiObjectBuilderFactory.AddBinding<UiPanelBuilder>(Container, "panel");
            UiObjectBuilderFactory.AddBinding<UiImageBuilder>(Container, "image");
            UiObjectBuilderFactory.AddBinding<UiListBuilder>(Container, "list");
            UiObjectBuilderFactory.AddBinding<UiTreeListBuilder>(Container, "tree");
            UiObjectBuilderFactory.AddBinding<UiRawImageBuilder>(Container, "rawimage");
            UiObjectBuilderFactory.AddBinding<UiColorImageBuilder>(Container, "colorimage");

            UiObjectBuilderFactory.AddBinding<UiTextBuilder>(Container, "text");
            // Renaming a builder class leaves its kind name unchanged. Changing a string here
            // changes which descriptions it accepts.
            UiObjectBuilderFactory.AddBinding<UiTextBoxBuilder>(Container, "inputfield");
            UiObjectBuilderFactory.AddBinding<UiToggleBuilder>(Container, "toggle");
            UiObjectBuilderFactory.AddBinding<UiDropdownBuilder>(Container, "dropdown");
            UiObjectBuilderFactory.AddBinding<UiScrollPanelBuilder>(Container, "scrollpanel");
            UiObjectBuilderFactory.AddBinding<LayoutGroupBuilder>(Container, "layoutgroup");
            UiObjectBuilderFactory.AddBinding<GridLayoutBuilder>(Container, "gridlayout");
            UiObjectBuilderFactory.AddBinding<UiScrollBarBuilder>(Container, "scrollbar");
            UiObjectBuilderFactory.AddBinding<UiSliderBuilder>(Container, "slider");

            UiObjectBuilderFactory.AddBinding<UiPlaceholderBuilder>(Container, "placeholder");
            UiObjectBuilderFactory.AddBinding<UiTabBuilder>(Container, "tab");

            // scrollview maps to UiScrollRectBuilder, a separate builder from the
            // UiScrollPanelBuilder used for scrollpanel.
            UiObjectBuilderFactory.AddBinding<UiScrollRectBuilder>(Container, "scrollview");
        }
    }
}
