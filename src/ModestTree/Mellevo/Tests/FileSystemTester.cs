/*
 * Runs coroutine-based checks against a FileSystemHACK. Execute waits for its cache, then runs
 * either the test named by the optional injected TestName or every non-public instance method
 * marked with the nested TestAttribute, found by reflection. Each test starts from an emptied file
 * system and is pumped one step per frame through CoRoutine; any exception is logged and rethrown
 * with the test's name, which ends the whole run. The tests write, read, move and delete files and
 * folders, then check paths, keys and entry counts. All of them share one instance, so the cleanup
 * before each test is what keeps their counts independent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModestTree;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Tests
{
    public class FileSystemTester
    {
        /// <summary>
        /// The one instance every test and the cleanup act on, so entries persist from test to test
        /// unless ClearFileSystem removes them.
        /// </summary>
        readonly FileSystemHACK _fileSystem;
        readonly string _testName;

        /// <summary>
        /// testName is optional under the Id TestName; when nothing is bound it stays null and
        /// Execute runs all tests.
        /// </summary>
        public FileSystemTester(
            FileSystemHACK fileSystem,
            [Inject(Optional = true, Id = "TestName")]
            string testName)
        {
            _fileSystem = fileSystem;
            _testName = testName;
        }

        /// <summary>
        /// Placeholder factory that supplies the FileSystemHACK per call, while the optional test
        /// name still comes from the container.
        /// </summary>
        public class Factory : PlaceholderFactory<FileSystemHACK, FileSystemTester>
        {
        }

        /// <summary>
        /// Both null and empty test names take the run-all path; any other value must match exactly
        /// one test method name.
        /// </summary>
        public IEnumerator Execute()
        {
            // Run first so the HasFile, AllEntries and count checks in the tests start against an
            // initialised cache.
            yield return _fileSystem.WaitForCacheInitialize();

            if (string.IsNullOrEmpty(_testName))
            {
                yield return RunAllTests();
            }
            else
            {
                yield return RunTest(_testName);
            }
        }

        /// <summary>
        /// Instance methods only, public or non-public, carrying TestAttribute; the order is
        /// whatever GetMethods returns, which reflection does not guarantee.
        /// </summary>
        IEnumerable<MethodInfo> GetTestMethods()
        {
            return GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(x => x.AllAttributes().OfType<TestAttribute>().Any());
        }

        IEnumerator RunTest(string testName)
        {
            // Single throws when no method or more than one method has the name, so a misspelt
            // TestName fails the run here.
            var testMethod = GetTestMethods().Where(x => x.Name == testName).Single();
            return RunTest(testMethod);
        }

        IEnumerator RunTest(MethodInfo testMethod)
        {
            Log.Info("Executing test '{0}'", testMethod.Name);

            // Empties the store first; without this, checks such as AllEntries.Single() or a count
            // of 4 would also see entries left by earlier tests.
            yield return ClearFileSystem();

            // The test is invoked with no arguments and its result cast to IEnumerator, so every
            // marked method must be parameterless and return an IEnumerator.
            var runner = new CoRoutine((IEnumerator)testMethod.Invoke(this, new object[0]));

            while (true)
            {
                var finished = false;

                // Pump runs inside try/catch while the yield stays outside, because C# does not
                // allow yield return inside a try block that has a catch clause.
                try
                {
                    // A false result from Pump means the test coroutine has finished.
                    finished = !runner.Pump();
                }
                catch (Exception e)
                {
                    var errorMsg = "Test '{0}' failed".Fmt(testMethod.Name);
                    Log.ErrorException(errorMsg, e);
                    // Rethrown wrapped with the test name, so the exception leaves this coroutine
                    // and RunAllTests stops at the failing test.
                    throw new Exception(errorMsg, e);
                }

                if (finished)
                {
                    break;
                }

                // Gives the test one step per frame until Pump reports it is done.
                yield return null;
            }

            Log.Info("Completed test '{0}' successfully", testMethod.Name);
        }

        IEnumerator RunAllTests()
        {
            // Tests run one after another; each is fully finished, including its cleanup, before
            // the next starts.
            foreach (var testMethod in GetTestMethods())
            {
                yield return RunTest(testMethod);
            }
        }

        [Test]
        IEnumerator TestReadWriteText()
        {
            // Random name and paragraph, so each run checks different content.
            var path1 = RandomEx.NextFileName();
            var contents1 = RandomEx.NextParagraph(8);

            yield return _fileSystem.WriteTextAsync(path1, contents1);

            // The read enumerator must be yielded before Current holds the text; reading Current
            // earlier would not give the result.
            var text = _fileSystem.ReadTextAsync(path1);

            yield return text;

            Assert.IsEqual(text.Current, contents1);
        }

        [Test]
        IEnumerator TestReadWriteBinary()
        {
            var path1 = RandomEx.NextFileName();
            var contents1 = RandomEx.NextByteArray(64);

            yield return _fileSystem.WriteBinaryAsync(path1, contents1);

            var bytes = _fileSystem.ReadBinaryAsync(path1);

            yield return bytes;

            // SequenceEqual compares the 64 bytes in order, not the array references.
            Assert.That(bytes.Current.SequenceEqual(contents1));
        }

        [Test]
        IEnumerator TestUpdateText()
        {
            var fileName1 = "foo.txt";
            var contents1 = "asdf xzv a";
            var contents2 = "asdfas";

            yield return _fileSystem.WriteTextAsync(fileName1, contents1);

            var text = _fileSystem.ReadTextAsync(fileName1);

            yield return text;

            Assert.IsEqual(text.Current, contents1);

            // Writing the same name again must replace the text: reading afterwards must give
            // contents2, not contents1 or both joined.
            yield return _fileSystem.WriteTextAsync(fileName1, contents2);

            text = _fileSystem.ReadTextAsync(fileName1);

            yield return text;

            Assert.IsEqual(text.Current, contents2);
        }

        [Test]
        IEnumerator TestNewFileIsAddedToCache()
        {
            var fileName1 = "foo.txt";
            var contents1 = "asdf xzv a";

            // The write's Current is the resulting entry, whose Key and ProjectPath must each find
            // the file through HasFile.
            var entries = _fileSystem.WriteTextAsync(fileName1, contents1);
            yield return entries;

            Assert.IsEqual(entries.Current.ProjectPath, fileName1);
            Assert.That(_fileSystem.HasFile(entries.Current.Key));
            Assert.That(_fileSystem.HasFile(entries.Current.ProjectPath));
        }

        [Test]
        IEnumerator TestFileMove()
        {
            var fileName1 = "foo.txt";
            var fileName2 = "bar.txt";
            var contents1 = "asdf xzv a";

            var entries = _fileSystem.WriteTextAsync(fileName1, contents1);
            yield return entries;

            Assert.IsEqual(entries.Current.ProjectPath, fileName1);
            Assert.That(_fileSystem.HasFile(entries.Current.Key));
            Assert.That(_fileSystem.HasFile(fileName1));
            Assert.That(!_fileSystem.HasFile(fileName2));
            // Single holds only because ClearFileSystem emptied the store before the test.
            Assert.IsEqual(_fileSystem.AllEntries.Single().ProjectPath, fileName1);

            // After the move the entry keeps its Key but is found under bar.txt and no longer
            // under foo.txt.
            yield return _fileSystem.MoveAsync(fileName1, fileName2);

            Assert.IsEqual(_fileSystem.AllEntries.Single().ProjectPath, fileName2);
            Assert.That(_fileSystem.HasFile(entries.Current.Key));
            Assert.That(!_fileSystem.HasFile(entries.Current.ProjectPath));
            Assert.That(_fileSystem.HasFile(fileName2));
            Assert.That(!_fileSystem.HasFile(fileName1));
        }

        [Test]
        IEnumerator TestDirectories()
        {
            // Folder paths end with a slash, and the created entry must report the Folder file
            // type.
            yield return AddDirectory("foo/");

            var entry = _fileSystem.AllEntries.Single();

            Assert.IsEqual(entry.ProjectPath, "foo/");
            Assert.IsEqual(entry.FileType, MtFileTypes.Folder);
        }

        [Test]
        IEnumerator TestFileDelete()
        {
            // Four files are added, then two random entries deleted, with one extra frame after
            // each step so counts move 4, then 3, then 2.
            yield return AddRandomFile();
            yield return AddRandomFile();
            yield return AddRandomFile();
            yield return AddRandomFile();
            // We add the files async so give them a chance to add
            yield return null;
            Assert.IsEqual(_fileSystem.AllFiles.Count(), 4);
            yield return DeleteRandomFile();
            // We add the files async so give them a chance to update
            yield return null;
            Assert.IsEqual(_fileSystem.AllFiles.Count(), 3);
            yield return DeleteRandomFile();
            // We add the files async so give them a chance to update
            yield return null;
            Assert.IsEqual(_fileSystem.AllFiles.Count(), 2);
        }

        [Test]
        IEnumerator TestSync()
        {
            // One folder and two files inside it: AllFolders and AllFiles count them apart, giving
            // 1 and 2.
            yield return AddDirectory("foo/");
            yield return AddRandomFile("foo/bob.txt");
            yield return AddRandomFile("foo/joe.txt");

            Assert.IsEqual(_fileSystem.AllFolders.Count(), 1);
            Assert.IsEqual(_fileSystem.AllFiles.Count(), 2);
        }

        [Test]
        IEnumerator TestDeleteDirectory()
        {
            yield return AddDirectory("foo/");
            Assert.IsEqual(_fileSystem.AllEntries.Single().FileType, MtFileTypes.Folder);
            yield return AddRandomFile("foo/bob.txt");
            yield return AddRandomFile("foo/asdfa.txt");
            yield return AddRandomFile("foo/z");
            // One folder plus its three files gives 4 entries; deleting foo/ must remove all 4,
            // including the files under it.
            Assert.IsEqual(_fileSystem.AllEntries.Count(), 4);
            Assert.That(_fileSystem.HasFile("foo/bob.txt"));
            yield return _fileSystem.DeleteAsync("foo/");
            Assert.That(!_fileSystem.HasFile("foo/bob.txt"));
            Assert.IsEqual(_fileSystem.AllEntries.Count(), 0);
        }

        [Test]
        IEnumerator TestRenameDirectory()
        {
            var dir1 = AddDirectory("foo/");
            yield return dir1;
            var file1 = AddRandomFile("foo/bob.txt");
            yield return file1;
            var file2 = AddRandomFile("foo/joe.txt");
            yield return file2;

            // The folder is moved by its Key; each file keeps its key while its path is rewritten,
            // e.g. foo/bob.txt becomes bar/bob.txt.
            yield return _fileSystem.MoveAsync(dir1.Current.Key, "bar/");

            Assert.That(_fileSystem.AllEntries.All(x => x.ProjectPath.StartsWith("bar/")));
            Assert.IsEqual(_fileSystem.GetEntry(file1.Current.Key, false).ProjectPath, "bar/bob.txt");
            Assert.IsEqual(_fileSystem.GetEntry(file2.Current.Key, false).ProjectPath, "bar/joe.txt");
        }

        [Test]
        IEnumerator TestRenameSubdirectory()
        {
            var dir1 = AddDirectory("foo/");
            yield return dir1;
            yield return AddRandomFile("foo/bob.txt");
            yield return AddRandomFile("foo/joe.txt");
            yield return AddDirectory("foo/jim/");
            yield return AddRandomFile("foo/jim/thing.txt");

            // Nested entries must move too, e.g. foo/jim/thing.txt must end up under asdf/.
            yield return _fileSystem.MoveAsync(dir1.Current.Key, "asdf/");

            Assert.That(_fileSystem.AllEntries.All(x => x.ProjectPath.StartsWith("asdf/")));
        }

        /// <summary>
        /// Folders go first, then files; AllFiles is read only after the folder pass, so files
        /// removed along with their folders are not deleted twice.
        /// </summary>
        IEnumerator ClearFileSystem()
        {
            // ToList snapshots the entries so that deleting does not change the sequence being
            // enumerated.
            foreach (var entry in _fileSystem.AllFolders.ToList())
            {
                yield return _fileSystem.DeleteAsync(entry.Key);
            }

            foreach (var entry in _fileSystem.AllFiles.ToList())
            {
                yield return _fileSystem.DeleteAsync(entry.Key);
            }
        }

        /// <summary>
        /// Returns the creation enumerator without starting it; the caller must yield it before its
        /// Current holds the new entry.
        /// </summary>
        IEnumerator<FileSystemEntry> AddDirectory(string projectPath)
        {
            return _fileSystem.CreateFolderAsync(projectPath);
        }

        IEnumerator<FileSystemEntry> AddRandomFile(string projectPath)
        {
            return _fileSystem.WriteTextAsync(projectPath, RandomEx.NextParagraph(8));
        }

        IEnumerator<FileSystemEntry> AddRandomFile()
        {
            return AddRandomFile(RandomEx.NextFileName());
        }

        /// <summary>
        /// Picks any entry, folders included, by ProjectPath; its one caller uses it when the store
        /// holds only files.
        /// </summary>
        IEnumerator DeleteRandomFile()
        {
            return _fileSystem.DeleteAsync(RandomEx.NextFromList(_fileSystem.AllEntries).ProjectPath);
        }

        /// <summary>
        /// Marker read by GetTestMethods; a method lacking it is never run as a test.
        /// </summary>
        public class TestAttribute : Attribute
        {
        }
    }
}
