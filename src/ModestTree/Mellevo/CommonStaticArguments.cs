/*
 * Keeps the project paths, key and commit for the session. The first read of any property copies
 * them from the parser's options, parsing the arguments if that has not happened yet; ManualInit
 * instead presets the paths and marks the work done, so the parser is never asked.
 */
using ModestTree.Common;
using UnityEngine;


namespace ModestTree.Mellevo
{
    public class CommonStaticArguments
    {
        private readonly ICommandLineParser _commandLineParser;
        string _fileProjectPath;
        string _projectAbsolutePath;
        string _projectKey;
        string _projectCommit;
        string _projectTemp;

        /// <summary>
        /// Shared by both ways of filling the fields: whichever runs first sets it, and the
        /// command-line copy never runs after that.
        /// </summary>
        bool _hasInitialized;

        public CommonStaticArguments(ICommandLineParser commandLineParser)
        {
            _commandLineParser = commandLineParser;
        }

        public string FileProjectPath
        {
            get
            {
                LazyInit();
                return _fileProjectPath;
            }
        }

        public string ProjectAbsolutePath
        {
            get
            {
                LazyInit();
                return _projectAbsolutePath;
            }
        }

        public string ProjectKey
        {
            get
            {
                LazyInit();
                return _projectKey;
            }
        }

        public string ProjectTempPath
        {
            get
            {
                LazyInit();
                return _projectTemp;
            }
        }

        public string ProjectCommit
        {
            get
            {
                LazyInit();
                return _projectCommit;
            }
        }

        /// <summary>
        /// Clears key and commit but leaves the temp path as it was, which is still null if no
        /// property was read before.
        /// </summary>
        public void ManualInit(string fileProjectPath, string projectAbsolutePath)
        {
            _hasInitialized = true;

            _fileProjectPath = fileProjectPath;
            _projectAbsolutePath = projectAbsolutePath;
            _projectKey = null;
            _projectCommit = null;
        }

        void LazyInit()
        {
            if (!_hasInitialized)
            {
                // The flag is set before copying, so a read made during the copy cannot start it
                // again.
                _hasInitialized = true;
                InitFromCommandLineArguments();
            }
        }

        void InitFromCommandLineArguments()
        {
            SetFileAndProjectPaths();

            // Only a Windows standalone player logs the values; other platforms and the editor
            // stay silent.
            if (!Application.isEditor && Application.platform == RuntimePlatform.WindowsPlayer)
            {
                Log.Info("Started program with arguments: File = '{0}', ProjectPath = '{1}', ProjectKey = '{2}', ProjectCommit = '{3}'", _fileProjectPath, _projectAbsolutePath, _projectKey, _projectCommit);
            }
        }

        void SetFileAndProjectPaths()
        {
            // Needs the parser's options to be CommandLineOptions; any other subclass gives null
            // here, and the next line throws.
            var _options = _commandLineParser.Options as CommandLineOptions;

            _projectAbsolutePath = _options.Project;
            _projectTemp = _options.ProjectTemp;
            _projectKey = _options.ProjectKey;
            _projectCommit = _options.ProjectCommit;
            _fileProjectPath = _options.File;
        }
    }
}
