/*
 * Builds the installer tools and the NSIS .exe installer for a product build. CreateInstaller
 * checks that NSIS and the installer script exist, runs the script once to read the display name
 * and again to build the .exe, and optionally signs the result with SignTool. It then copies the
 * .exe into a per-product, per-version folder and overwrites that product's latest-version file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ProjenyLib.ProjenyConfig;
using ProjenyLib.Util;

namespace ProjenyLib.BuildManager;

/// <summary>
/// Filled from the YAML that the installer script prints with --printInstallerInfo; only
/// ProductDisplayName is read, for the SignTool /d description.
/// </summary>
public class InstallerInfo
{
    public string ProductDisplayName { get; set; }
}

internal class CreateInstallerImplementation
{
    /// <summary>
    /// Runs a restoring Release build of the installer tools solution with MSBuild, after checking
    /// that NSIS and the solution path exist.
    /// </summary>
    public static void BuildInstallerTools(IProjenyContext context)
    {
        CheckNsisReady(context);
        context.CheckPathExists("InstallerToolsSolutionPath");
        context.Sys.ExecuteAndWait("\"[MsBuildExePath]\" /restore /p:Configuration=Release \"[InstallerToolsSolutionPath]\"");
    }

    /// <summary>
    /// Both tool checks run before anything is deleted or created.
    /// </summary>
    public static void CreateInstaller(BuildContext context)
    {
        CheckNsisReady(context);
        CheckInstallerToolsReady(context);

        var branch = context.Branch;
        var productBuildId = context.ProductBuildId;

        // shortVersion only names the intermediate InstallersBin folder; longVersion goes to the
        // script's -ver argument, the final versioned folder and the latest-version file.
        var shortVersion = VersionUtil.GetShortVersionS3(context, branch);
        var longVersion = VersionUtil.GetShortVersion(context, branch, context.ProductBuildId);

        var intermediateInstallerFolder = context.Vars.ExpandPath(
            "[BinDir]/InstallersBin/" + shortVersion);

        context.Sys.CreateDirectory(intermediateInstallerFolder);

        var binDir = context.ExpandGenericBinDir(platform: Platforms.Windows, releaseStr: "Release");
        context.Sys.DeleteFile(Path.Combine(binDir, "obnorex.unity3D"));

        var exePath = Path.Combine(intermediateInstallerFolder, productBuildId + "Installer.exe");
        var installerArgs = $"{productBuildId} -ver {longVersion} -nsis \"[NsisBinPath]\" -exe \"{exePath}\"";
        // Removes any .exe left at this path by an earlier run before the script writes a new one.
        context.Sys.DeleteFile(exePath);

        // The installer script is run twice: first with --printInstallerInfo to read the display
        // name as YAML, then to build.
        var installerInfoString = context.Sys.ExecuteAndReturnOutput($"\"[BuildInstallerBatPath]\" {installerArgs} --printInstallerInfo");
        var installerInfo = YamlSerializer.Deserialize<InstallerInfo>(installerInfoString);

        var productDisplayName = installerInfo.ProductDisplayName;

        var signToolEnabled = GetSignToolEnabled(context);
        var signToolCommand = "\"[SignToolExePath]\" sign /tr http://timestamp.digicert.com /td sha256 /fd sha256";
        using (context.Log.Heading("Building NSIS .exe installer"))
        {
            context.Sys.ExecuteAndWait($"\"[BuildInstallerBatPath]\" {installerArgs}");

            if (signToolEnabled)
            {
                var signToolCommandWithArgs = signToolCommand
                    + $" /d \"{productDisplayName}\" \"{exePath}\"";

                // Up to 5 tries, each after a one-second wait; only the last try passes true for
                // its final argument, and the loop stops on exit code 0.
                var signToolTries = 5;

                for (int i = 0; i < signToolTries; ++i)
                {
                    Thread.Sleep(1000);
                    var lastTry = i >= signToolTries - 1;
                    var signToolResult = context.Sys.ExecuteAndWait(signToolCommandWithArgs, null, true, false, 0, lastTry);

                    if (signToolResult == 0)
                    {
                        context.Log.Info("SignTool successful.");
                        break;
                    }
                }
            }
        }

        // The product folder name is lowercased, so the copy lands at
        // [BinDir]/Installers/<lowercased folder>/<longVersion>/<productBuildId>Installer.exe.
        var productFolderName = context
            .GetProductFolderName(productBuildId).ToLower();
        var installerDir = context.Vars.ExpandPath("[BinDir]/Installers/" + productFolderName);
        var installerVersionedDir = Path.Combine(installerDir, longVersion);

        var fileSrcPath = exePath;
        var fileDestPath = Path.Combine(installerVersionedDir, Path.GetFileName(fileSrcPath));

        context.Sys.CopyFile(fileSrcPath, fileDestPath);

        // Write globally shared version string file
        var versionFilePath = Path.Combine(installerDir, ProjenyConstants.LatestVersionFileName);
        // Overwritten on every run, so it holds the longVersion of the most recent installer
        // created for this product.
        context.Sys.WriteAllText(versionFilePath, longVersion, Encoding.ASCII);
    }

    /// <summary>
    /// SkipSignTool disables signing. Otherwise a non-empty BranchesToSign limits signing to those
    /// branches, compared case-insensitively, and an empty list signs every branch.
    /// </summary>
    static bool GetSignToolEnabled(BuildContext context)
    {
        var skipSignTool = context.Config.RuntimeSettings.SkipSignTool;

        if (skipSignTool)
        {
            return false;
        }

        var branchesToSign = context.Config.BuildSettings.BranchesToSign;

        // For example, with BranchesToSign ["Main"], branch "main" is signed and branch "dev" is
        // not.
        if (branchesToSign.Any() && !branchesToSign.Contains(context.Branch, StringComparer.InvariantCultureIgnoreCase))
        {
            return false;
        }

        return true;
    }

    static void CheckNsisReady(IProjenyContext context)
    {
        // The second argument, "Install NSIS.", is passed along with the path check as a hint.
        context.CheckPathExists("NsisBinPath", "Install NSIS.");
    }

    static void CheckInstallerToolsReady(IProjenyContext context)
    {
        context.CheckPathExists("BuildInstallerBatPath");
    }
}
