using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Assert = Xunit.Assert;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonTwoTests
    {
        [Fact]
        public void TheSignInCodeShownAsAQrImageIsReadBackByTheScanner()
        {
            var container = new DiContainer();
            ScriptableObjectInstaller<ZXingQrInstaller>.InstallFromResource(container);
            var scanner = container.Resolve<IQrScanner>();

            var pixels = scanner.Encode("QR-ALICE-1", out var width, out var height);

            Assert.Equal("QR-ALICE-1", scanner.Decode(pixels, width, height));
            // A frame with no code in it gives nothing.
            Assert.Null(scanner.Decode(new Color32[width * height], width, height));
        }

        [Fact]
        public async Task ADownloadedLessonFileIsReadFromTheProjectsCacheThroughItsReference()
        {
            // The player's asset installers, as its manager installer installs them.
            var container = new DiContainer();
            CommonGlobalInstaller.InstallFromResource(container);
            AsyncProcessorInstaller.Install(container);
            SerializationInstaller.Install(container);
            FileSystemSerializersInstaller.Install(container);
            AssetManagmentInstaller.InstallFromResource(container);
            HttpAssetProviderInstaller.Install(container);
            var provider = container.Resolve<HttpAssetProvider>();

            var cache = Path.Combine(PathUtil.UserStoragePath, "CommonTwoTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(cache, "remote"));
            File.WriteAllText(Path.Combine(cache, "remote", "a1.lesson"), "lesson text");
            var source = new FileManifestSource((SourceKey)Guid.NewGuid(), (SourceKey)Guid.NewGuid(), "Lessons/Intro.lesson");
            var asset = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), source.AssetKey, "remote/a1.lesson", "remote/a1.lesson",
                new Guid[0], DateTime.UtcNow, 11, "Intro", "en");
            var lesson = FileManifestEntry.CreateReferenceEntry(EntryKey.NewAssetKey(), source.AssetKey, asset.Key, MtFileTypes.Lesson, true);
            var manifest = new FileManifest(new List<FileManifestSource> { source }, new List<FileManifestEntry> { asset, lesson }, lesson.Key, false);

            provider.AddProject("https://portal.example/projects/1/files", "file://" + cache, null, manifest);
            var text = await provider.CreateAssetRequest().ReadText(lesson.Key, CancellationToken.None);

            Assert.Equal("lesson text", text);
            provider.RemoveProject(manifest);
        }
    }
}
