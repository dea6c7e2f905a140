/*
 * Builds a context from one or more merged Projeny.yaml files and sets up logging for the process.
 * The constructor resolves and merges the config files, adds ProjenyDir, ConfigDir and the
 * config's PathVars to Vars, and then sets up the log. Log setup depends on those variables, so it
 * must come last. The log setup runs once per process no matter how many contexts are created.
 */
using System.IO;
using System.Linq;
using ProjenyLib.ProjenyConfig;
using ProjenyLib.Util;

namespace ProjenyLib
{
    /// A context for Projeny: There are multiple Projeny.yaml files in the system; this context allows you to inject a specific one.
    public sealed class ProjenyContext : ProjenyServices, IProjenyContext
    {
        /// <summary>
        /// Static, so only the first context built in the process rotates the log and attaches the
        /// writer and filter.
        /// </summary>
        static bool _isLogInitialized;

        /// Assuming we are running from /Src/Projeny folder, find the closest parent Projeny.yaml file and construct our context from that.  Otherwise fall back to a Projeny.yaml in UserProfile.
        public ProjenyContext(string yamlConfigFilePath = null, string logPath = null)
        {
            string[] configPaths = ProjenyContextUtil.ResolveProjenyConfigFilePaths(yamlConfigFilePath).ToArray();
            ProjenySettings_Yaml merged = YamlMergeUtil.LoadConfig<ProjenySettings_Yaml>(configPaths);
            InitializeConfig(merged);

            Vars.Add("ProjenyDir", ProjenyContextUtil.FindProjenyDir());
            // Resolves the config file path again, the same search that
            // ResolveProjenyConfigFilePaths ran above.
            Vars.Add("ConfigDir", ProjenyContextUtil.FindProjenyConfigDir(yamlConfigFilePath));
            VarManagerExtensions.TryAddChild(Vars, Config?.PathVars);

            // The caller's log path is added only when given; otherwise [LogPath] must come from
            // the config's PathVars.
            if (!string.IsNullOrEmpty(logPath))
                Vars.Add("LogPath", logPath);

            SetupLogFile();
        }

        void SetupLogFile()
        {
            if (_isLogInitialized)
                return;

            string logPath = Vars.Expand("[LogPath]");
            string logPreviousPath = Vars.Expand("[LogPreviousPath]");

            string buildLog = logPath;
            // The backup goes in the folder of [LogPreviousPath] but is named after the current
            // log, for example "build.txt" becomes "build.prev.txt".
            string prevLog = Path.Combine(Path.GetDirectoryName(logPreviousPath), Path.GetFileNameWithoutExtension(buildLog) + ".prev" + Path.GetExtension(buildLog));
            string buildLog2 = Path.Combine(Path.GetDirectoryName(buildLog), Path.GetRandomFileName());

            try
            {
                if (Sys.FileExists(buildLog))
                {
                    // The log moves in two steps, first to a random name in its own folder and
                    // then to the backup path.
                    Sys.MoveFile(buildLog, buildLog2);
                    Sys.MoveFile(buildLog2, prevLog);
                }
            }
            catch (IOException ioe)
            {
                Log.Warn($"Backup '{Path.GetFileName(buildLog)}' failed: {ioe.Message}\n{ioe.StackTrace}");
            }
            finally
            {
                // Removes the intermediate file, so if the second move fails the log is not left
                // behind under a random name.
                Sys.DeleteFile(buildLog2);
            }

            ILogWriter logWriter = null;
            try
            {
                logWriter = new FileLogWriter(buildLog);
                Log.OnWriteLine += logWriter.Log_OnWriteLine;
            }
            catch (IOException ioe)
            {
                // A log file that cannot be opened is only a warning; the console filter is still
                // attached and setup still counts as done.
                Log.Warn($"Opening '{Path.GetFileName(buildLog)}' failed: {ioe.Message}\n{ioe.StackTrace}");
            }

            Log.OnFilterLine += new ProjenyLogFilter(Config.LogSettings).Log_OnFilterLine;

            _isLogInitialized = true;
        }
    }
}
