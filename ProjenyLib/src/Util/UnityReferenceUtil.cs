/*
 * Answers reference questions about Unity assets under one root folder, using the 32-digit GUIDs
 * stored in .meta files. GetTargetGuid turns a name or pattern into a GUID by reading the matching
 * .meta. That GUID then drives either a scan of every .meta for the sources carrying it, or a
 * plain text search of .asset, .prefab and .unity files for references. The root is the platform
 * project folder for a project context, and the packages root otherwise. The scans walk the whole
 * tree and print progress dots to the console.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace ProjenyLib.Util
{
    public static class UnityReferenceUtil
    {
        public static void ListGuids(IProjenyContext context, string filename)
        {
            var rootDir = GetRootDir(context);

            // filename acts as a search pattern, so wildcards work. Every match needs a .meta
            // beside it, or reading it throws.
            var sourceFiles = Directory.GetFiles(rootDir, filename, SearchOption.AllDirectories);

            var guids = new HashSet<string>();

            foreach (var sourcePath in sourceFiles)
            {
                var guid = GetMetaGuid(sourcePath);

                // For some strange reason, it is possible to have more than one asset with the same file
                // name and different guids.  This can happen when launching unity when there are changes to source
                // code.  Unity seems to generate some temporary LibraryTemp prefabs
                guids.Add(guid);
            }

            // Note that we print out guids of all source files with this name

            if (guids.Any())
            {
                foreach (var guid in guids)
                {
                    context.Log.Info(guid);
                }
            }
            else
            {
                context.Log.Info($"Unable to resolve guid for '{filename}'");
            }
        }

        public static void ListSourceFiles(IProjenyContext context, string guidOrFile)
        {
            var rootDir = GetRootDir(context);
            var targetGuid = GetTargetGuid(rootDir, guidOrFile);

            // ToArray runs the whole scan here, so its dots and timing print before any result.
            var results = EnumerateSourceFiles(context, rootDir, targetGuid, true).ToArray();

            if (results.Any())
            {
                context.Log.Info($"Source files for '{targetGuid}':");

                foreach (var result in results)
                {
                    context.Log.Info(result);
                }
            }
            else
            {
                // A name that matches nothing throws in GetTargetGuid, and a resolved name's GUID
                // comes from a .meta under this same root. So this branch is reached, for example,
                // when a raw GUID is carried by no .meta.
                context.Log.Info($"Source files for '{guidOrFile}': None found.");
            }
        }

        public static void ListUnityReferences(IProjenyContext context, string guidOrFile)
        {
            var rootDir = GetRootDir(context);

            var targetGuid = GetTargetGuid(rootDir, guidOrFile);

            var results = EnumerateUnityFiles(context, rootDir, targetGuid, true).ToArray();

            if (results.Length > 0)
            {
                context.Log.Info($"References to {guidOrFile}:");
                foreach (var result in results)
                {
                    context.Log.Info(result);
                }
            }
            else
            {
                context.Log.Info($"References to {guidOrFile}: None found.");
            }
        }

        internal static string GetRootDir(IProjenyContext context)
        {
            // Chosen by runtime type: an IProjectContext searches its platform folder, and any
            // other context searches the packages root.
            var rootDir = context is IProjectContext
                    ? context.Vars.ExpandPath("[ProjectPlatformRoot]")
                    : context.Vars.ExpandPath("[UnityPackagesDirRoot]");

            return rootDir;
        }

        internal static string GetMetaPath(string sourcePath)
        {
            // Example: Foo.cs gives Foo.cs.meta, while Foo.cs.meta is returned unchanged.
            if (Path.GetExtension(sourcePath) == ".meta")
            {
                return sourcePath;
            }

            return sourcePath + ".meta";
        }

        internal static string GetMetaGuid(string sourcePath)
        {
            var metaPath = GetMetaPath(sourcePath);
            var metaFile = File.ReadAllText(metaPath);
            var guidPrefix = "guid: ";
            // Takes the 32 characters after the first "guid: ". Substring throws if fewer remain,
            // and the Assert rejects text that isn't hex.
            var guidStart = metaFile.IndexOf(guidPrefix) + guidPrefix.Length;
            var guid = metaFile.Substring(guidStart, 32);
            Assert.That(IsGuid(guid));
            return guid;
        }

        internal static bool IsGuid(string guid)
        {
            // Accepts exactly 32 hex digits in either case. Hyphenated GUIDs (36 characters) fail
            // the length check.
            if (guid.Length != 32)
            {
                return false;
            }

            var m = "0123456789abcdef";

            for (var i = 0; i < guid.Length; i++)
            {
                var c = char.ToLowerInvariant(guid[i]);

                if (!m.Contains(c))
                {
                    return false;
                }
            }

            return true;
        }

        internal static string GetTargetGuid(string rootDir, string guidOrFile)
        {
            if (IsGuid(guidOrFile))
            {
                return guidOrFile;
            }

            // First assume filename is just the name
            var filePattern = guidOrFile;

            // Did they leave off an extension?
            if (string.IsNullOrEmpty(Path.GetExtension(filePattern)))
            {
                // Example: Player becomes Player.*, then Player.*.meta after GetMetaPath;
                // Player.prefab becomes Player.prefab.meta.
                filePattern += ".*";
            }

            filePattern = GetMetaPath(filePattern);

            // files is a lazy query, so Any, HasAtMost, First, Skip, Join and Single below each
            // walk the tree again.
            var files = Directory.EnumerateFiles(rootDir, filePattern, SearchOption.AllDirectories);

            if (!files.Any())
            {
                throw new ProjenyException($"No files found for '{guidOrFile}'");
            }

            if (!files.HasAtMost(1))
            {
                // Several matches are still accepted if every one carries the first match's GUID;
                // otherwise all their paths go into the error.
                var allowMultiples = true;
                var guid = GetMetaGuid(files.First());

                foreach (var otherFile in files.Skip(1))
                {
                    var otherGuid = GetMetaGuid(otherFile);

                    if (otherGuid != guid)
                    {
                        allowMultiples = false;
                    }
                }

                if (allowMultiples)
                {
                    return guid;
                }

                var resultList = files.Join("\n");
                throw new ProjenyException(guidOrFile + " resolves to more than one file:\n" + resultList);
            }

            return GetMetaGuid(files.Single());
        }

        static IEnumerable<string> EnumerateSourceFiles(
            IProjenyContext context, string rootDir, string targetGuid, bool showFeedback)
        {
            if (showFeedback)
            {
                Console.WriteLine();
                Console.WriteLine("Scanning " + rootDir + " for meta files.  This may take a few minutes.");
            }

            // This is an iterator, so timing starts at the first read, and the summary prints only
            // if the caller reads to the end.
            var startTime = DateTime.Now;

            var metaFiles = Directory.GetFiles(rootDir, "*.meta", SearchOption.AllDirectories);

            for (var i = 0; i < metaFiles.Length; i++)
            {
                // Prints a dot at indexes 0, 100, 200 and so on, so 250 files print three dots.
                if (showFeedback && i % 100 == 0)
                {
                    Console.Write(".");
                }

                var metaFile = metaFiles[i];
                // Every .meta scanned must hold a valid GUID; one that doesn't stops the whole
                // scan.
                var guid = GetMetaGuid(metaFile);

                if (guid == targetGuid)
                {
                    yield return metaFile;
                }
            }

            var endTime = DateTime.Now;
            var elapsed = endTime - startTime;

            if (showFeedback)
            {
                Console.Write("\n");
                Console.WriteLine("Scan done in {0}s".Fmt(elapsed.TotalSeconds));
                Console.WriteLine();
            }
        }

        internal static IEnumerable<string> EnumerateUnityFiles(string rootDir)
        {
            // Three eager scans, concatenated in this order: .asset, .prefab, .unity.
            var assets = Directory.GetFiles(rootDir, "*.asset", SearchOption.AllDirectories);
            var prefabs = Directory.GetFiles(rootDir, "*.prefab", SearchOption.AllDirectories);
            var sceneFiles = Directory.GetFiles(rootDir, "*.unity", SearchOption.AllDirectories);

            var unityFiles = assets.Concat(prefabs).Concat(sceneFiles);
            return unityFiles;
        }

        static IEnumerable<string> EnumerateUnityFiles(
            IProjenyContext context, string rootDir, string targetGuid, bool showFeedback)
        {
            if (showFeedback)
            {
                Console.WriteLine();
                Console.WriteLine("Scanning " + rootDir + " for Unity files.");
            }

            var startTime = DateTime.Now;
            var unityFiles = EnumerateUnityFiles(rootDir).ToArray();

            for (var i = 0; i < unityFiles.Length; i++)
            {
                if (showFeedback && i % 100 == 0)
                {
                    Console.Write(".");
                }

                var unityFile = unityFiles[i];
                var fileText = File.ReadAllText(unityFile);

                // A plain substring match over the full text, so the GUID counts wherever it
                // appears in the file.
                if (fileText.Contains(targetGuid))
                {
                    yield return unityFile;
                }
            }

            var endTime = DateTime.Now;
            var elapsed = endTime - startTime;

            if (showFeedback)
            {
                Console.Write("\n");
                Console.WriteLine("Scan done in {0}".Fmt(elapsed.TotalSeconds));
                Console.WriteLine();
            }
        }
    }
}
