/*
 * Exercises FileLogHelper in two ways: one test adds a file stream to Log and reads the written
 * line back, and the other fills a log folder with dated files and checks that maintenance trims
 * it. Both tests work under the folder two levels above the subprocess log path.
 */
using System;
using System.IO;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using Xunit;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    public class CoreUtilsLoggingTests
    {
        // The folder FileLogHelper keeps its logs in: a subprocess log path lies two levels below it.
        static readonly string LogsFolder =
            Path.GetDirectoryName(Path.GetDirectoryName(FileLogHelper.GetSubprocessLogPath()));

        [Fact]
        public void FileLogStreamAddedToLogRecordsMessages()
        {
            var folder = Path.Combine(LogsFolder, "CoreUtilsLogTest");
            if (Directory.Exists(folder))
            {
                // Removing earlier runs' output leaves exactly one file after the write, which the
                // Single call below requires.
                Directory.Delete(folder, true);
            }

            var stream = FileLogHelper.GetFileLogStream("CoreUtilsLogTest");
            Log.AddStream(stream);
            Log.Warn("Disk almost full: {0}%", 97);
            // Clearing the streams keeps later tests' messages out of this file.
            Log.ClearStreams();

            var file = Directory.GetFiles(folder).Single();
            var text = File.ReadAllText(file);
            Assert.Contains("[Warning] Disk almost full: 97%", text);
        }

        [Fact]
        public void MaintenanceKeepsOnlyTheNewestThirtyLogs()
        {
            // The limits hold for every file under the logs folder, so it starts empty.
            Directory.Delete(LogsFolder, true);
            var folder = Path.Combine(LogsFolder, "CoreUtilsMaintenanceTest");
            Directory.CreateDirectory(folder);
            var now = DateTime.Now;

            // File i = 0 is created now and each later file an hour earlier, so log34 is the
            // oldest, 34 hours back.
            for (int i = 0; i < 35; i++)
            {
                var path = Path.Combine(folder, $"log{i:00}.log");
                File.WriteAllText(path, "line");
                File.SetCreationTime(path, now.AddHours(-i));
            }

            FileLogHelper.DoMaintenance();

            var left = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x).ToList();
            // The 30 newest files, log00 to log29, stay and the five oldest, log30 to log34, are
            // removed. The two-digit padding makes the name order match the creation order.
            Assert.Equal(Enumerable.Range(0, 30).Select(i => $"log{i:00}.log"), left);
        }
    }
}
