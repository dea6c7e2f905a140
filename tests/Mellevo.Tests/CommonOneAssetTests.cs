using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonOneAssetTests
    {
        [Fact]
        public async Task TheHttpAssetProviderFindsAndReadsAnAssetOfADownloadedProject()
        {
            var projectDir = Path.Combine(Path.GetTempPath(), "assets-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(projectDir, "files"));
            try
            {
                var container = new DiContainer();
                CommonGlobalInstaller.InstallFromResource(container);
                AsyncProcessorInstaller.Install(container);
                SerializationInstaller.Install(container);
                FileSystemSerializersInstaller.Install(container);
                AssetManagmentInstaller.InstallFromResource(container);
                HttpAssetProviderInstaller.Install(container);
                ProductSceneSettingsInstaller.Install(container);
                // As the player manager's installer binds them.
                container.BindInterfacesAndSelfTo<FileManifestCache>().AsSingle();
                container.BindInterfacesAndSelfTo<FileDownloadHelper>().AsSingle();

                var source = new FileManifestSource((SourceKey)Guid.NewGuid(), (SourceKey)Guid.NewGuid(), "Notes/Welcome.txt");
                var asset = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), source.AssetKey, "files/n1.txt", "files/n1.txt",
                    new Guid[0], DateTime.UtcNow, 5, "Welcome", "en");
                var written = new FileManifest(new List<FileManifestSource> { source }, new List<FileManifestEntry> { asset }, asset.Key, false);
                File.WriteAllText(Path.Combine(projectDir, "filemanifest.xml"),
                    container.Resolve<SerializationManager>().SerializeToXml("FileManifest", written).ToString());
                File.WriteAllText(Path.Combine(projectDir, "files", "n1.txt"), "hello");

                var provider = container.Resolve<HttpAssetProvider>();
                var manifest = await container.Resolve<FileManifestCache>().Lookup(projectDir);
                provider.AddProject(null, "file://" + projectDir, null, manifest);

                var found = Assert.Single(provider.FindEntriesBySource("Notes/Welcome.txt"));
                Assert.Equal("hello", await provider.DefaultRequest.ReadText(found.Key, CancellationToken.None));

                provider.RemoveProject(manifest);
            }
            finally
            {
                Directory.Delete(projectDir, true);
            }
        }

        [Fact]
        public void AManifestWrittenAsXmlIsReadBackWithItsSourcesAndReferences()
        {
            var container = new DiContainer();
            SerializationInstaller.Install(container);
            FileSystemSerializersInstaller.Install(container);
            var serializer = container.Resolve<SerializationManager>();

            var source = new FileManifestSource((SourceKey)Guid.NewGuid(), (SourceKey)Guid.NewGuid(), "Lessons/Intro.lesson");
            var asset = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), source.AssetKey, "a1.bin", "remote/a1.bin",
                new Guid[0], DateTime.UtcNow, 12, "Intro", "en");
            var lesson = FileManifestEntry.CreateReferenceEntry(EntryKey.NewAssetKey(), source.AssetKey, asset.Key, MtFileTypes.Lesson, true);
            var written = new FileManifest(new List<FileManifestSource> { source }, new List<FileManifestEntry> { asset, lesson }, lesson.Key, false);

            var read = serializer.DeserializeFromXml<FileManifest>(serializer.SerializeToXml("FileManifest", written).ToString());

            var listed = Assert.Single(read.FindListableEntriesByType(MtFileTypes.Lesson));
            Assert.Equal(asset.Key, read.ResolveEntry(listed).Key);
            Assert.Equal("remote/a1.bin", read.ResolveEntry(listed).RemotePath);
            Assert.Equal("Lessons/Intro.lesson", read.ResolveSource(lesson.Key).ProjectPath);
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
