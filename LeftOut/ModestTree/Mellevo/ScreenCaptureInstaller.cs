/*
 * Binds ScreenCaptureHandler as an eagerly created singleton. Also binds a screenshot directory
 * string with the id "ScreenshotDirectory", injected only into that handler.
 */
using System;
using System.IO;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    [CreateAssetMenu(fileName = "ScreenCaptureInstaller", menuName = "Installers/Common/ScreenCaptureInstaller")]
    public class ScreenCaptureInstaller : ScriptableObjectInstaller<ScreenCaptureInstaller>
    {
        [SerializeField]
        private string _screenshotFolderOverride = null;

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<ScreenCaptureHandler>().AsSingle().NonLazy();

            string directory;
            if (string.IsNullOrEmpty(_screenshotFolderOverride))
            {
                var sceneSettings = ProductSceneSettings.GetSceneSettings();
                // Without an override, the folder is named after the product: XplorerPlayer gives
                // the Pictures folder plus XplorerPlayer. This needs scene settings to be loaded.
                directory = Path.Combine(GetBaseLocation(), sceneSettings.ProductInfo.Product.ToString());
            }
            else
            {
                directory = Path.Combine(GetBaseLocation(), _screenshotFolderOverride);
            }

            Container.BindInstance(directory).WithId("ScreenshotDirectory").WhenInjectedInto<ScreenCaptureHandler>();
        }

        string GetBaseLocation()
        {
            // Returns the user's Pictures folder as reported by .NET for the current platform.
            return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }
    }
}
