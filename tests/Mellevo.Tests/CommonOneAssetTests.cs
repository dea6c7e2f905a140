using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonOneAssetTests
    {
        /// <summary>
        /// A downloaded project in a folder, its manifest added to the asset providers as the
        /// player manager's installer joins them.
        /// </summary>
        sealed class Project : IDisposable
        {
            /// <summary>
            /// Each Project gets a new folder, so tests never share files; Dispose deletes it with
            /// all its contents.
            /// </summary>
            public readonly string Dir = Path.Combine(Path.GetTempPath(), "assets-" + Guid.NewGuid().ToString("N"));
            public readonly DiContainer Container = new DiContainer();
            /// <summary>
            /// Add and List fill these lists in call order, and Open writes them into the manifest,
            /// so the first file added becomes the manifest's first entry.
            /// </summary>
            readonly List<FileManifestSource> _sources = new List<FileManifestSource>();
            readonly List<FileManifestEntry> _entries = new List<FileManifestEntry>();
            FileManifest _manifest;
            // The player loop takes this thread's synchronization context for its frames; the test's
            // own is given back at the end, where the test runner awaits the work still posted to it.
            readonly SynchronizationContext _context = SynchronizationContext.Current;

            public Project()
            {
                Directory.CreateDirectory(Dir);
                // The installers give the container serialization, the async processor, the asset
                // providers and the loaders. The last three bindings add single instances, bound
                // with their interfaces, of the assembly loader, the manifest cache and the
                // download helper.
                CommonGlobalInstaller.InstallFromResource(Container);
                AsyncProcessorInstaller.Install(Container);
                SerializationInstaller.Install(Container);
                FileSystemSerializersInstaller.Install(Container);
                UnitySerializationInstaller.Install(Container);
                TeakSerializerInstaller.Install(Container);
                ArSerializationInstaller.Install(Container);
                AssetManagmentInstaller.InstallFromResource(Container);
                HttpAssetProviderInstaller.Install(Container);
                ResourcesAssetProviderInstaller.Install(Container);
                ExplorerAssetLoadersInstaller.Install(Container);
                ArAssetLoaderInstaller.Install(Container);
                ProductSceneSettingsInstaller.Install(Container);
                Container.BindInterfacesAndSelfTo<TeakAssemblyLoader>().AsSingle();
                Container.BindInterfacesAndSelfTo<FileManifestCache>().AsSingle();
                Container.BindInterfacesAndSelfTo<FileDownloadHelper>().AsSingle();
            }

            public SerializationManager Serializer => Container.Resolve<SerializationManager>();

            /// <summary>
            /// A file of the project under a project path; its key is the one to load.
            /// </summary>
            public EntryKey Add(string projectPath, string fileName, byte[] contents)
            {
                // Each file gets a source of its own with two new random keys under the given
                // project path. The asset entry is tied to the source's AssetKey and carries the
                // file name and the content length.
                var source = new FileManifestSource((SourceKey)Guid.NewGuid(), (SourceKey)Guid.NewGuid(), projectPath);
                var entry = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), source.AssetKey, fileName, fileName,
                    new Guid[0], DateTime.UtcNow, contents.Length, projectPath, "en");
                // The bytes are stored in Dir under the same file name the entry carries.
                File.WriteAllBytes(Path.Combine(Dir, fileName), contents);
                _sources.Add(source);
                _entries.Add(entry);
                return entry.Key;
            }

            /// <summary>
            /// Serializes value as an XML element with the given name, such as MtModelNew or
            /// TeakAssembly, and returns the text as UTF-8 bytes.
            /// </summary>
            public byte[] Xml(string name, object value) =>
                System.Text.Encoding.UTF8.GetBytes(Serializer.SerializeToXml(name, value).ToString());

            /// <summary>
            /// The source a file was added with, so a test can load by source key instead of by
            /// entry key.
            /// </summary>
            public SourceKey SourceOf(EntryKey fileKey) => _entries.Find(cur => cur.Key == fileKey).Source;

            /// <summary>
            /// A listable entry of the given type that refers to the file, as a published manifest
            /// lists lessons and assemblies.
            /// </summary>
            public void List(EntryKey fileKey, MtFileTypes fileType)
            {
                // The new reference entry shares the file's source and points at fileKey, so
                // several listed entries can lead to one stored file.
                var file = _entries.Find(cur => cur.Key == fileKey);
                _entries.Add(FileManifestEntry.CreateReferenceEntry(EntryKey.NewAssetKey(), file.Source, fileKey, fileType, true));
            }

            /// <summary>
            /// Writes the manifest (a publisher stores each file's type, here taken from its name
            /// or given) and adds the project to the provider that answers IAssetManager.
            /// </summary>
            public IAssetManager Open(params (string from, string to)[] fileTypes)
            {
                // _entries[0] is the first file added, so Open needs at least one Add before it;
                // on an empty list the index throws.
                var xml = Serializer.SerializeToXml("FileManifest",
                    new FileManifest(_sources, _entries, _entries[0].Key, false)).ToString();
                // This is a plain text swap on the XML: an element whose whole text equals from
                // gets to instead. For example, ("TeakAssembly", "TeakAssemblyFile") turns
                // >TeakAssembly< into >TeakAssemblyFile<. Longer texts that only contain from are
                // left as they are.
                foreach (var (from, to) in fileTypes)
                {
                    xml = xml.Replace(">" + from + "<", ">" + to + "<");
                }
                File.WriteAllText(Path.Combine(Dir, "filemanifest.xml"), xml);

                // The manifest is read back from Dir through the cache instead of being taken from
                // memory, so the test sees what the written XML yields. The lookup only finishes
                // as frames run, and the assert fails if it takes more than 500.
                var lookup = Container.Resolve<FileManifestCache>().Lookup(Dir);
                Assert.True(RunUntil(() => lookup.IsCompleted));
                _manifest = lookup.Result;
                // The manifest is kept in _manifest so that Dispose can remove the same project
                // from the provider again.
                Container.Resolve<HttpAssetProvider>().AddProject(null, "file://" + Dir, null, _manifest);
                return Container.Resolve<IAssetManager>();
            }

            /// <summary>
            /// Frames of the player loop with the asset processor ticked, as the player runs them.
            /// </summary>
            public bool RunUntil(Func<bool> done)
            {
                // Runs up to 500 frames. Each frame runs the player loop and then ticks the
                // AsyncProcessor, and the 2 ms sleep is skipped once done holds, so a finished
                // load costs no extra wait.
                var processor = Container.Resolve<AsyncProcessor>();
                for (var frame = 0; frame < 500 && !done(); frame++)
                {
                    PlayerLoop.RunFrame();
                    processor.Tick();
                    if (!done())
                    {
                        Thread.Sleep(2);
                    }
                }
                return done();
            }

            public void Dispose()
            {
                // _manifest is set only after Open's lookup has finished, so a test that failed
                // earlier skips the removal but still deletes the folder and restores the context.
                if (_manifest != null)
                {
                    Container.Resolve<HttpAssetProvider>().RemoveProject(_manifest);
                }
                Directory.Delete(Dir, true);
                SynchronizationContext.SetSynchronizationContext(_context);
            }
        }

        static MtArObject NewArObject() => new MtArObject(new Bounds(Vector3.one, Vector3.one), Guid.NewGuid(), Guid.NewGuid(),
            Vector3.zero, Quaternion.identity, new Vector3[0]);

        [Fact]
        public void ATextureIsLoadedFromTheFileSystem()
        {
            using var project = new Project();
            // A 2 by 3 texture, so width 2 and height 3 after the load show that the PNG was read
            // from the file rather than being a default texture.
            var image = new Texture2D(2, 3);
            var key = project.Add("Images/Logo.png", "logo.png", image.EncodeToPNG());
            var assets = project.Open();

            using var handle = assets.Load<Texture2D>(key);

            Assert.True(project.RunUntil(() => !handle.IsLoading));
            Assert.Null(handle.LoadException);
            Assert.Equal(2, handle.LoadContent.width);
            Assert.Equal(3, handle.LoadContent.height);
        }

        [Fact]
        public void AModelIsLoadedFromTheFileSystemIntoAHierarchyOfItsOwn()
        {
            using var project = new Project();
            var model = new MtModel();
            // ParentIndex -1 makes Engine the root, and 0 hangs Piston under the first transform,
            // Engine; so the root object's first child must be named Piston.
            model.Transforms.Add(new MtTransform("Engine") { ParentIndex = -1 });
            model.Transforms.Add(new MtTransform("Piston") { ParentIndex = 0 });
            var key = project.Add("Models/Engine.mtmodel", "engine.mtmodel", project.Xml("MtModelNew", model));
            var assets = project.Open();

            // Two handles on one key, to show that each gets its own instance of the model's
            // hierarchy.
            using var first = assets.Load<ModelLoadResult>(key);
            using var second = assets.Load<ModelLoadResult>(key);

            Assert.True(project.RunUntil(() => !first.IsLoading && !second.IsLoading));
            Assert.Null(first.LoadException);
            Assert.Equal("Engine", first.LoadContent.RootObject.name);
            Assert.Equal("Piston", first.LoadContent.RootObject.transform.GetChild(0).name);
            // Each handle gets its own instance of the model.
            Assert.NotSame(first.LoadContent.RootObject, second.LoadContent.RootObject);
        }

        [Fact]
        public void AnXmlFileIsLoadedFromTheFileSystem()
        {
            using var project = new Project();
            var arObject = NewArObject();
            // The loaded object's ModelAssetKey is a random Guid from NewArObject, so a match
            // proves the values came from this file.
            var key = project.Add("Ar/Engine.mtar", "engine.mtar", project.Xml("ArObjectSerializable", arObject));
            var assets = project.Open();

            using var handle = assets.Load<MtArObject>(key);

            Assert.True(project.RunUntil(() => !handle.IsLoading));
            Assert.Null(handle.LoadException);
            Assert.Equal(arObject.ModelAssetKey, handle.LoadContent.ModelAssetKey);
        }

        [Fact]
        public void ASourceKeyLoadsTheFileOfItsSourceThatHoldsTheAskedType()
        {
            using var project = new Project();
            var arObject = NewArObject();
            var key = project.Add("Ar/Engine.mtar", "engine.mtar", project.Xml("ArObjectSerializable", arObject));
            var assets = project.Open();

            // The source key is used, not the entry key; the provider has to find the entry of
            // that source that holds an MtArObject.
            using var handle = assets.Load<MtArObject>(project.SourceOf(key));

            Assert.True(project.RunUntil(() => !handle.IsLoading));
            Assert.Equal(arObject.ModelAssetKey, handle.LoadContent.ModelAssetKey);
        }

        [Fact]
        public void AKeyWithNoEntryGetsTheMissingValueOfItsType()
        {
            using var project = new Project();
            // One unrelated file, so that Open has a first entry for the manifest. The random Guid
            // loaded below matches no entry, yet the load must end without an exception and with a
            // non-null object.
            project.Add("Notes/Readme.png", "readme.png", new Texture2D(1, 1).EncodeToPNG());
            var assets = project.Open();

            using var handle = assets.Load<MtArObject>(Guid.NewGuid());

            Assert.True(project.RunUntil(() => !handle.IsLoading));
            Assert.Null(handle.LoadException);
            Assert.NotNull(handle.LoadContent);
        }

        [Fact]
        public void ACompiledAssemblyIsLoadedWithTheAssembliesItReferences()
        {
            using var project = new Project();
            var lesson = new TeakAssembly("Lesson");
            // Lesson references Base, and only Lesson is given to the loader below, so Base
            // appearing among the loaded assemblies shows that references are followed.
            lesson.AddAssemblyReference("Base");
            lesson.FinalizeAssembly();
            var baseAssembly = new TeakAssembly("Base");
            baseAssembly.FinalizeAssembly();
            var lessonKey = project.Add("Lesson", "lesson.teakassembly", project.Xml("TeakAssembly", lesson));
            var baseKey = project.Add("Base", "base.teakassembly", project.Xml("TeakAssembly", baseAssembly));
            // Both files are listed as Assembly entries, as a published manifest lists them, and
            // Open renames their TeakAssembly type text to TeakAssemblyFile.
            project.List(lessonKey, MtFileTypes.Assembly);
            project.List(baseKey, MtFileTypes.Assembly);
            project.Open(("TeakAssembly", "TeakAssemblyFile"));
            var loader = project.Container.Resolve<TeakAssemblyLoader>();

            loader.AddAssembly("Lesson");
            var runtime = loader.CreateRuntime();

            Assert.True(project.RunUntil(() => runtime.IsCompleted));
            Assert.False(loader.HasErrors);
            // Sorted by name, so the check does not depend on the order in which the assemblies
            // were loaded.
            Assert.Equal(new[] { "Base", "Lesson" }, loader.LoadedAssemblies.Select(cur => cur.AssemblyName).OrderBy(cur => cur));
        }

        [Fact]
        public void TheHttpAssetProviderFindsAndReadsAnAssetOfADownloadedProject()
        {
            using var project = new Project();
            project.Add("Notes/Welcome.txt", "n1.txt", System.Text.Encoding.UTF8.GetBytes("hello"));
            var assets = project.Open();

            // Found by the project path given to Add, and exactly one entry must match; the text
            // read back is the five bytes written to n1.txt.
            var found = Assert.Single(assets.FindEntriesBySource("Notes/Welcome.txt"));
            var read = assets.DefaultRequest.ReadText(found.Key, CancellationToken.None);

            Assert.True(project.RunUntil(() => read.IsCompleted));
            Assert.Equal("hello", read.Result);
        }

        [Fact]
        public void AManifestWrittenAsXmlIsReadBackWithItsSourcesAndReferences()
        {
            // No Project here: only the two serialization installers are needed to write a
            // manifest as XML and read it back.
            var container = new DiContainer();
            SerializationInstaller.Install(container);
            FileSystemSerializersInstaller.Install(container);
            var serializer = container.Resolve<SerializationManager>();

            var source = new FileManifestSource((SourceKey)Guid.NewGuid(), (SourceKey)Guid.NewGuid(), "Lessons/Intro.lesson");
            var asset = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), source.AssetKey, "a1.bin", "remote/a1.bin",
                new Guid[0], DateTime.UtcNow, 12, "Intro", "en");
            // A listable Lesson reference to the asset entry. After the round trip it must still
            // resolve to that asset, with its remote path, and to the source's project path.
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
            // The PlayerPrefs key ends in a new Guid, so no value saved by an earlier run can be
            // found.
            container.BindInstance(new XmlSourceInstaller.Settings
            {
                Type = XmlSourceInstaller.SourceTypes.PlayerPrefs,
                AsPlayerPrefs = new XmlSourcePlayerPrefs.Settings { Key = "SavedXml-" + Guid.NewGuid().ToString("N") },
            });
            XmlSourceInstaller.Install(container);
            var source = container.Resolve<IXmlSource>();

            var missing = source.TryLoadXmlAsync();
            // With nothing saved under the key, the load enumerator yields no value at all.
            Assert.False(missing.MoveNext());

            // The save enumerator is stepped once; the load that follows must then yield exactly
            // the saved string as its current value.
            source.SaveXmlAsync("<Settings Volume=\"3\" />").MoveNext();
            var load = source.TryLoadXmlAsync();
            Assert.True(load.MoveNext());
            Assert.Equal("<Settings Volume=\"3\" />", load.Current);
        }
    }
}
