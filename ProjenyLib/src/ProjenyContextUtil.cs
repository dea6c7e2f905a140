/*
 * Finds the Projeny folders and the Projeny.yaml files that ProjenyContext merges. The search
 * walks up from the current directory to the first folder holding a Projeny.yaml and derives the
 * Src/Projeny folder from there. The config list is the Projeny-folder yaml, then the given or
 * root-level yaml, then one in the user profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProjenyLib.Util;

namespace ProjenyLib
{
    public static class ProjenyContextUtil
    {
        public static string FindProjenyDir()
        {
            string current = Directory.GetCurrentDirectory();
            // The first directory in this sequence that holds a Projeny.yaml decides the result;
            // any folders above it are not examined.
            foreach (DirectoryInfo dir in current.GetAllParentDirectories())
            {
                string projenyConfigPath = Path.Combine(dir.FullName, ProjenyConstants.ProjenyConfigFileName);
                if (File.Exists(projenyConfigPath))
                {
                    string projenyConfigPath2 = Path.Combine("Src", "Projeny");
                    // When the yaml was found in a folder already ending in Src/Projeny, that
                    // folder is the Projeny directory.
                    if (dir.FullName.EndsWith(projenyConfigPath2))
                        return dir.FullName;
                    string projenyConfigPath3 = Path.Combine(dir.FullName, projenyConfigPath2);
                    string projenyConfigPath4 = Path.Combine(projenyConfigPath3, ProjenyConstants.ProjenyConfigFileName);
                    Assert.That(File.Exists(projenyConfigPath4), $"Expected path '{projenyConfigPath3}' to be [ProjenyDir], but no {ProjenyConstants.ProjenyConfigFileName} found.");
                    // Otherwise the yaml found is treated as the root one, and the Projeny
                    // directory is expected at <that folder>/Src/Projeny with its own
                    // Projeny.yaml.
                    return projenyConfigPath3;
                }
            }
            // Not found
            return String.Empty;
        }

        public static string FindProjenyConfigFilePath(string yamlConfigFilePath)
        {
            if (!string.IsNullOrEmpty(yamlConfigFilePath))
            {
                string projenyPath = yamlConfigFilePath;
                Assert.That(File.Exists(projenyPath), $"Cound not find config file at '{projenyPath}'");
                return projenyPath;
            }

            string prenyDir = FindProjenyDir();
            Assert.IsNotEmpty(prenyDir, "Could not find Projeny root dir.");

            // Two levels up from Src/Projeny is the root folder that holds the main Projeny.yaml.
            string projenyPath2 = Path.Combine(prenyDir, "../../" + ProjenyConstants.ProjenyConfigFileName);
            Assert.That(File.Exists(projenyPath2), $"Cound not find config file at '{projenyPath2}', searching from '{prenyDir}'");

            return projenyPath2;
        }

        public static string FindProjenyConfigDir(string yamlConfigFilePath)
        {
            string projenyPath = FindProjenyConfigFilePath(yamlConfigFilePath);
            if (string.IsNullOrEmpty(projenyPath))
                return string.Empty;
            return Path.GetDirectoryName(projenyPath);
        }

        public static IEnumerable<string> ResolveProjenyConfigFilePaths(string yamlConfigFilePath)
        {
            string prenyDir = FindProjenyDir();
            Assert.IsNotEmpty(prenyDir, "Could not find Projeny root dir.");

            string prenyYamlPath = Path.Combine(prenyDir, ProjenyConstants.ProjenyConfigFileName);
            // The yield order here is the order the configs are handed to
            // YamlMergeUtil.LoadConfig.
            if (File.Exists(prenyYamlPath))
                yield return prenyYamlPath;

            string projenyPath = FindProjenyConfigFilePath(yamlConfigFilePath);
            if (!string.IsNullOrEmpty(projenyPath))
                yield return projenyPath;

            string projenyPath2 = FindProjenyConfigFilePath_UserProfile();
            if (!string.IsNullOrEmpty(projenyPath2))
                yield return projenyPath2;
        }

        static string FindProjenyConfigFilePath_UserProfile()
        {
            string userHomeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Assert.That(Path.IsPathRooted(userHomeDir), $"UserProfile path not rooted: '{userHomeDir}'");

            string projectYamlPath = Path.Combine(userHomeDir, ProjenyConstants.ProjenyConfigFileName);
            if (File.Exists(projectYamlPath))
                return projectYamlPath;

            // A missing user-profile config gives only a warning and a null result, which the
            // caller skips.
            Log.Warn($"Cannot find {ProjenyConstants.ProjenyConfigFileName} in UserProfile: '{userHomeDir}'");
            return null;
        }
    }
}
