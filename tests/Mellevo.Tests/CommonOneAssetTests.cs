using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonOneAssetTests
    {
        // A 1x1 PNG.
        const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

        [Fact]
        public async Task TheAssetManagerLoadsATextureFromTheProjectFolder()
        {
            var projectDir = Path.Combine(Path.GetTempPath(), "assets-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(projectDir);
            try
            {
                var container = new DiContainer();
                SerializationInstaller.Install(container);
                FileSystemSerializersInstaller.Install(container);
                AsyncProcessorInstaller.Install(container);
                AssetManagmentInstaller.InstallFromResource(container);
                container.BindInstance("file://" + projectDir).WithId("ProjectLocation").WhenInjectedInto<HttpAssetManager>();
                container.BindInterfacesAndSelfTo<HttpAssetManager>().AsSingle();

                var key = Guid.NewGuid();
                File.WriteAllBytes(Path.Combine(projectDir, "logo.png"), Convert.FromBase64String(OnePixelPng));
                var manifest = new FileManifest(
                    new List<FileSystemEntry> { new FileSystemEntry(key, null, MtFileTypes.Image, "logo.png", DateTime.UtcNow, 70) },
                    new List<string> { "logo.png" },
                    new Dictionary<Guid, Guid>(), false, null);
                File.WriteAllText(Path.Combine(projectDir, "filemanifest.xml"),
                    container.Resolve<SerializationManager>().SerializeToXml("FileManifest", manifest).ToString());

                var assetManager = container.Resolve<HttpAssetManager>();
                await assetManager.RefreshFileSystem();
                var handle = assetManager.Load<Texture2D>(key);

                var processor = container.Resolve<AsyncProcessor>();
                for (var i = 0; i < 500 && (handle.IsLoading.Value || handle.Content.Value == null) && handle.LoadException.Value == null; i++)
                {
                    processor.Tick();
                    Thread.Sleep(10);
                }

                Assert.Null(handle.LoadException.Value);
                Assert.Equal(1, handle.Content.Value.width);
            }
            finally
            {
                Directory.Delete(projectDir, true);
            }
        }

        [Fact]
        public void AnXmlSourceInPlayerPrefsGivesBackWhatWasSaved()
        {
            var container = new DiContainer();
            container.BindInstance(new XmlSourceInstaller.Settings
            {
                Type = XmlSourceInstaller.SourceTypes.PlayerPrefs,
                AsPlayerPrefs = new XmlSourcePlayerPrefs.Settings { Key = "SavedXml-" + Guid.NewGuid().ToString("N") },
            });
            XmlSourceInstaller.Install(container);
            var source = container.Resolve<IXmlSource>();

            var missing = source.TryLoadXmlAsync();
            Assert.False(missing.MoveNext());

            source.SaveXmlAsync("<Settings Volume=\"3\" />").MoveNext();
            var load = source.TryLoadXmlAsync();
            Assert.True(load.MoveNext());
            Assert.Equal("<Settings Volume=\"3\" />", load.Current);
        }
    }
}
