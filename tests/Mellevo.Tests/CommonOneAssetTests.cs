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
