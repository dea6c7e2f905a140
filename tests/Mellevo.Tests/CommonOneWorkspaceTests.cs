using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using UniRx;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonOneWorkspaceTests
    {
        [Fact]
        public void TheFileSystemInstallerReadsTheProjectManifestOverHttp()
        {
            var projectDir = Path.Combine(Path.GetTempPath(), "files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(projectDir);
            try
            {
                var container = new DiContainer();
                SerializationInstaller.Install(container);
                ProductSceneSettingsInstaller.Install(container);
                var settings = container.Resolve<ProductSceneSettings>();
                settings.Project.FileSource = FileSystemSource.Http;
                settings.Project.FileSystemProjectPath = projectDir;
                container.Install<FileSystemInstaller>();

                var key = Guid.NewGuid();
                var manifest = new FileManifest(
                    new List<FileSystemEntry> { new FileSystemEntry(key, null, MtFileTypes.Text, "notes.txt", DateTime.UtcNow, 5) },
                    new List<string> { "notes.txt" },
                    new Dictionary<Guid, Guid>(), false, null);
                File.WriteAllText(Path.Combine(projectDir, "filemanifest.xml"),
                    container.Resolve<SerializationManager>().SerializeToXml("FileManifest", manifest).ToString());

                var fileIo = container.Resolve<IFileIo>();
                var find = fileIo.FindAllEntriesAsync();
                for (var i = 0; i < 500 && find.MoveNext() && find.Current == null; i++)
                {
                    Thread.Sleep(10);
                }

                Assert.IsType<HttpFileIo>(fileIo);
                Assert.Equal(key, find.Current.Single().Key);
                Assert.EndsWith("/notes.txt", fileIo.GetUrl(find.Current.Single()));
            }
            finally
            {
                Directory.Delete(projectDir, true);
            }
        }

        [Fact]
        public void AConvertedValueWriteIsToldOnceAndASourceChangeIsPassedOn()
        {
            var source = new ValueContext<int>(1, false);
            IEditContext edit = new ConversionContext<int, string>(source, false, int.Parse, x => x.ToString());
            var told = new List<object>();
            edit.ValueChangeStream.Subscribe(told.Add);

            edit.Value = "5";
            source.Value = 7;

            Assert.Equal(new object[] { "5", "7" }, told);
        }
    }
}
