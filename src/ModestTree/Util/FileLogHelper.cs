using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ModestTree.Util
{
    // Note: I am not contained identifying how the log is previously titled ( Player.log)
    // as it differs on platforms. When unsure, it is recommended use an API for getting this path
    // in the future.
    //
    // Reference: https://docs.unity3d.com/Manual/LogFiles.html

    public class FileLogHelper
    {
        static readonly string DateFormatFileNameSafe = "yyyy-MM-dd hh-mm-ss tt";
        static readonly string LogOutputFolderPath = Path.Combine(UnityEngine.Application.persistentDataPath, "Logs");
        static readonly string LogFormatExtension = ".log";

        // Max size of files kept track of, in Bytes
        static readonly int MaxStorageSizeLimit = 134217728;

        // Minimum number of log files kept at a given time.
        static readonly int MinStorageCountLimit = 4;

        // Maximum to keep track of for a number of reasons, but primarily to avoid enumerating an excessive number
        // of files when the logs folder exceeds this amount.
        static readonly int MaxStorageCountLimit = 30;

        public static void DoMaintenance()
        {
            var playerWriteLog = Path.Combine(UnityEngine.Application.persistentDataPath, "Player-prev.log");
            if (File.Exists(playerWriteLog))
            {
                var dateTime = File.GetLastWriteTime(playerWriteLog);
                // Named from the previous log's own write time, so repeated runs map to the same
                // path and the existence check skips the copy.
                var destLogPath = GetNewLogPathForLogId("Previous", dateTime);

                // Runs continuously, so don't overwrite the previous run.
                if (!File.Exists(destLogPath))
                {
                    File.Copy(playerWriteLog, destLogPath);
                    // The copy takes the previous session's write time as its creation time, so
                    // the newest-first sort below places it by when that session ran rather than
                    // when it was archived.
                    File.SetCreationTime(destLogPath, dateTime);
                }
            }

            if (!Directory.Exists(LogOutputFolderPath))
                return;

            var infoList = new List<LogFileInfo>();
            // Every file under every log id folder shares one budget, whatever its extension.
            foreach (var fileInNestedFolders in Directory.EnumerateFiles(LogOutputFolderPath, "*", SearchOption.AllDirectories))
            {
                var fileName = Path.GetFileNameWithoutExtension(fileInNestedFolders);
                var dateCreated = File.GetCreationTime(fileInNestedFolders);
                infoList.Add(new LogFileInfo { Path = fileInNestedFolders, DateCreated = dateCreated, Size = new FileInfo(fileInNestedFolders).Length });
            }

            // Sort by newest first
            infoList.Sort((LogFileInfo lhs, LogFileInfo rhs) => rhs.DateCreated.CompareTo(lhs.DateCreated));

            // Determine number of files to keep as complying with restrictions
            //  - We're keeping a minimum number, but otherwise cull by size of the total folder size
            //  - Also enforce a global max count just to safeguard against long-term high counts

            int cullOffsetStartIndex = 0;
            // Long because the running sum can exceed int range once the folder grows past 2 GiB.
            long sizeTotalRetained = 0; // inclusive of the entry we end up culling at

            foreach (var info in infoList)
            {
                sizeTotalRetained += info.Size;

                // The file that pushes the total past the limit is not counted, so the index
                // points at the first file to remove.
                if (sizeTotalRetained > MaxStorageSizeLimit)
                    break;
                cullOffsetStartIndex++;
            }

            // Whatever the size pass gives, at least 4 and at most 30 files survive, so the 4
            // newest stay even when one alone exceeds 128 MiB.
            cullOffsetStartIndex = Math.Clamp(cullOffsetStartIndex, MinStorageCountLimit, MaxStorageCountLimit);

            // Nuke old files until we're at the count - remember this loop is chronologically sorted descending by date
            foreach (var expunge in infoList.Skip(cullOffsetStartIndex).ToList())
            {
                UnityEngine.Debug.Log($"Trimming previous log: '{expunge.Path}'");
                try
                {
                    File.Delete(expunge.Path);
                }
                catch (Exception)
                {
                    // Ignore
                    // Note the immediate copy above makes it hard to hit this unless it's still in use for the current run.
                }
            }
        }

        /// <summary>
        /// Gives each launched subprocess its own dated file under "LessonLaunches".
        /// </summary>
        public static string GetSubprocessLogPath()
        {
            // Subprocess paths are named to the second, so two requests within one second would
            // get the same file.
            Assert.That((DateTime.Now - _lastAllocated).TotalSeconds > 1);
            _lastAllocated = DateTime.Now;
            return GetNewLogPathForLogId("LessonLaunches", _lastAllocated);
        }

        static DateTime _lastAllocated = DateTime.MinValue;

        public static LogStreamFile GetFileLogStream(string logId)
        {
            return new LogStreamFile(GetNewLogPathForLogId(logId, DateTime.Now));
        }

        static string GetNewLogPathForLogId(string logId, DateTime logDateTime)
        {
            // Twelve-hour clock with an AM/PM marker keeps names unique across the day, while the
            // space and dashes avoid colons that some file systems reject.
            var writeLogFileName = logDateTime.ToString(DateFormatFileNameSafe) + LogFormatExtension;

            var destFolder = Path.Combine(LogOutputFolderPath, logId);
            var destPath = Path.Combine(destFolder, writeLogFileName);


            // Creating the folder here means callers can open the returned path straight away.
            Directory.CreateDirectory(destFolder);

            return Path.GetFullPath(destPath);
        }

        class LogFileInfo
        {
            public string Path;
            public long Size;
            public DateTime DateCreated;

            public override string ToString()
            {
                return string.Format("{0}, {1}, {2}", this.Path, this.Size, this.DateCreated);
            }
        }
    }
}
