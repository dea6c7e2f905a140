/*
 * Assembles the shared editor services. It first loads the common settings asset so its Settings
 * objects are bound, then installs the event, serialization and async sub-installers and declares
 * the focus signals. Next come the popup, colour-picker, list and tree UI factories and the
 * DorriZa window system. It ends with a hidden root for pooled objects, the auto-size button pool,
 * the property button factory and the shared enum serializers.
 */
using ModestTree.DorriZa;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class MellevoCommonInstaller : Installer<MellevoCommonInstaller>
    {
        public override void InstallBindings()
        {
            // Runs first so types such as AutoSizeButton.Settings and
            // Gizmo3dSystemInstaller.Settings are bound before anything resolves them; the asset
            // comes from its default Resources path.
            ScriptableObjectInstaller<MellevoCommonSettingsInstaller>.InstallFromResource(Container);

            EventManagerInstaller.Install(Container);
            SerializationInstaller.Install(Container);
            AsyncProcessorInstaller.Install(Container);
            UnitySerializationInstaller.Install(Container);

            // Entities
            Container.DeclareSignal<TorviVikSignals.FocusObject>();
            Container.DeclareSignal<TorviVikSignals.FocusPosition>();

            // Popups
            CommonPopupsInstaller.Install(Container, false);
            // Beside the common dialogs, the editor's own popups and colour picker menus.
            FileBrowserPopupInstaller.Install(Container);
            AssetSelectionPopupInstaller.Install(Container);
            // Each colour-picker window name under Menu is bound only for its own menu class.
            Container.BindUiFactory("Menu", "ColorPicker@ColorPickerWindow").WhenInjectedInto<ColorPickerMenu>();
            Container.BindUiFactory("Menu", "ColorPicker@ColorPickerWithoutAlphaWindow").WhenInjectedInto<ColorPickerWithoutAlphaMenu>();
            Container.BindFactory<Color, ColorPickerMenu, ColorPickerMenu.Factory>();
            Container.BindFactory<Color, ColorPickerWithoutAlphaMenu, ColorPickerWithoutAlphaMenu.Factory>();

            // Ui Importer
            Container.BindUiFactory("List", "List@List");
            Container.BindUiFactory("Tree", "Tree@Tree");

            // DorriZa
            DorriZaInstaller.Install(Container);
            DorriZaInstaller.InstallStandardUis(Container);

            // FromMethod with AsCached makes the hidden GameObject once, on first resolve, and
            // shares it with every request for this id.
            Container.Bind<Transform>().WithId("MemoryPoolInactiveRoot").FromMethod(GetMemoryPoolTransformRoot).AsCached();

            Container.BindMemoryPool<AutoSizeButton, AutoSizeButton.Pool>();
            // The button pool gets its own inactive holder named AutoSizeButtons.
            Container.BindMemoryPoolInactiveRoot("AutoSizeButtons").WhenInjectedInto<AutoSizeButton.Pool>();
            Container.BindUiFactory("PropertyControlsButtons@DefaultButton").WhenInjectedInto<AutoSizeButton>();
            Container.BindFactory<string, Transform, PropertyButton, PropertyButton.Factory>();

            MellevoCommonSerializationInstaller.Install(Container);
        }

        /// <summary>
        /// Deactivating the root makes every child inactive in the hierarchy, so objects parked
        /// under it stay hidden.
        /// </summary>
        static Transform GetMemoryPoolTransformRoot(InjectContext context)
        {
            var memoryPoolInactiveRootGameObject = new GameObject("MemoryPoolInactive");
            memoryPoolInactiveRootGameObject.SetActive(false);
            return memoryPoolInactiveRootGameObject.transform;
        }
    }
}
