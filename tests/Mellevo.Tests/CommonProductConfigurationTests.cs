/*
 * Writes a product configuration XML file beside the program's folder, installs the scene settings
 * into a fresh container, and checks that the resolved settings take the API URL and product from
 * the file while the pinned keys stay out.
 */
using System.IO;
using ModestTree.Common;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonProductConfigurationTests
    {
        [Fact]
        public void TheConfigurationFileBesideTheProgramOverridesTheSceneSettingsAtLaunch()
        {
            var path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "product_configuration.xml"));
            // The root and nested element names follow the settings' own property paths,
            // Server.ApiUrl and ProductInfo.Product.
            File.WriteAllText(path,
                "<ProductSceneSettings>" +
                "<Server><ApiUrl>http://127.0.0.1:5000/api/v1</ApiUrl><PinnedPublicKeys><string>key</string></PinnedPublicKeys></Server>" +
                "<ProductInfo><Product>XplorerPlayer</Product></ProductInfo>" +
                "</ProductSceneSettings>");
            try
            {
                var container = new DiContainer();
                ProductSceneSettingsInstaller.Install(container);

                var settings = container.Resolve<ProductSceneSettings>();

                Assert.Equal("http://127.0.0.1:5000/api/v1", settings.Server.ApiUrl);
                Assert.Equal(MelleVoProduct.XplorerPlayer, settings.ProductInfo.Product);
                // Only fields marked for the file are taken from it.
                Assert.Empty(settings.Server.PinnedPublicKeys);
            }
            finally
            {
                // Removed in finally, so later launches in the same run read the scene settings
                // without this file.
                File.Delete(path);
            }
        }
    }
}
