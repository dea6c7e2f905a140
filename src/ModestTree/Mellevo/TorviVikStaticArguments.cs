/*
 * Exposes the project, file and license settings the program was started with, and fills them on
 * the first read of any property. Outside the Unity editor the values come from the shared command
 * line options. License keys are gathered from the license argument and from four registry values.
 * Inside the editor every value stays null and the key list stays empty. ManualInit can supply
 * paths beforehand, which skips both the command line and the startup log.
 */
using UnityEngine;
using System;
using ModestTree;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    // This class is used for command line arguments that are specified when the editor is started
    // Account for the fact that Unity itself may interpret the command line arguments we specify
    public static class TorviVikStaticArguments
    {
        static string _fileProjectPath;
        static string _projectAbsolutePath;
        static string _projectKey;
        static string _projectCommit;
        static string _projectTemp;

        static bool _hasInitialized;
        /// <summary>
        /// Filled once and handed out by reference, so every caller shares the same list and sees
        /// changes made to it.
        /// </summary>
        static List<string> _licenseKeys = new List<string>();

        public static string FileProjectPath
        {
            get
            {
                LazyInit();
                return _fileProjectPath;
            }
        }

        public static string ProjectAbsolutePath
        {
            get
            {
                LazyInit();
                return _projectAbsolutePath;
            }
        }

        public static string ProjectKey
        {
            get
            {
                LazyInit();
                return _projectKey;
            }
        }

        public static string ProjectTempPath
        {
            get
            {
                LazyInit();
                return _projectTemp;
            }
        }

        public static string ProjectCommit
        {
            get
            {
                LazyInit();
                return _projectCommit;
            }
        }

        public static List<string> LicenseKeys
        {
            get
            {
                LazyInit();
                return _licenseKeys;
            }
        }

        // Useful for tests
        public static void ManualInit(string fileProjectPath, string projectAbsolutePath)
        {
            // Marking the class initialized first stops any later property read from parsing the
            // command line; the temp path and the license keys are left as they were.
            _hasInitialized = true;
            _fileProjectPath = fileProjectPath;
            _projectAbsolutePath = projectAbsolutePath;
            _projectKey = null;
            _projectCommit = null;
        }

        static void LazyInit()
        {
            if (!_hasInitialized)
            {
                // The flag is set before the work so that TryAddLicenseKeyFromRegistry, which
                // reads LicenseKeys, does not re-enter initialization.
                _hasInitialized = true;
                InitFromCommandLineArguments();
            }
        }

        static void InitFromCommandLineArguments()
        {
            // Inside the editor nothing is parsed, and only the empty values are logged.
            if (!Application.isEditor)
            {
                SetFileAndProjectPaths();
                AddLicenseKeys();
            }

            Log.Info("Started program with arguments: File = '{0}', ProjectPath = '{1}', ProjectKey = '{2}', ProjectCommit = '{3}' License Keys = [{4}]",
                _fileProjectPath, _projectAbsolutePath, _projectKey, _projectCommit,
                _licenseKeys.Select(x => "'" + x + "'").Join(", "));
        }

        static void SetFileAndProjectPaths()
        {
            _projectAbsolutePath = TalsalioCommandLineParser.Options.Project;
            _projectTemp = TalsalioCommandLineParser.Options.ProjectTemp;
            _projectKey = TalsalioCommandLineParser.Options.ProjectKey;
            _projectCommit = TalsalioCommandLineParser.Options.ProjectCommit;
            _fileProjectPath = TalsalioCommandLineParser.Options.File;
        }

        static string GetChildRelativePath(
            string parentAbsolutePath, string childAbsolutePath)
        {
            parentAbsolutePath = Path.GetFullPath(parentAbsolutePath);
            childAbsolutePath = Path.GetFullPath(childAbsolutePath);
            Assert.That(childAbsolutePath.StartsWith(parentAbsolutePath));
            // The extra character skipped is the separator after the parent: parent C:\a and child
            // C:\a\b\c.txt give b\c.txt. The child must start with the parent path.
            return childAbsolutePath.Substring(parentAbsolutePath.Length + 1);
        }

        static void AddLicenseKeys()
        {
            var licenseKey = TalsalioCommandLineParser.Options.LicenseKey;

            // A key given on the command line goes first, ahead of any registry keys.
            if (!string.IsNullOrEmpty(licenseKey))
            {
                _licenseKeys.Add(licenseKey);
            }

            TryAddLicenseKeyFromRegistry(@"HKEY_CURRENT_USER\SOFTWARE\Modest Tree", "EditorStandaloneLicense");
            TryAddLicenseKeyFromRegistry(@"HKEY_CURRENT_USER\SOFTWARE\Modest Tree", "EditorCloudLicense");
            TryAddLicenseKeyFromRegistry(@"HKEY_CURRENT_USER\SOFTWARE\Modest Tree", "ExplorerStandaloneLicense");
            TryAddLicenseKeyFromRegistry(@"HKEY_CURRENT_USER\SOFTWARE\Modest Tree", "ExplorerCloudLicense");
        }

        static void TryAddLicenseKeyFromRegistry(string entry, string key)
        {
            // Registry.GetValue returns the null default when the key or value is missing, and the
            // as-cast also turns non-string values into null, so such entries are skipped.
            var licenseKey = Microsoft.Win32.Registry.GetValue(entry, key, null) as string;

            if (!string.IsNullOrEmpty(licenseKey))
            {
                LicenseKeys.Add(licenseKey);
            }
        }
    }
}
