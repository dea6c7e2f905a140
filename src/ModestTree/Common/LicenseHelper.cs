/*
 * Manages a product license that a portal server grants, that is validated locally by receiving it
 * into a trust chain built with the configured private key, and that is saved as a four-line file
 * in user storage. The current license state lives in _sceneSettings.Licenses (License,
 * IsLicenseValid, IsLicenseLocal), and a valid saved file also restores the server URL, user id
 * and access token into _sceneSettings.Server. A grant flows from TryGrant to the portal, then to
 * RecieveLicense, which returns any different held license, validates the new one and writes it to
 * disk. LoadSavedLicenses restores the license later, and ReturnLicense or ClearSavedLicenses give
 * it back to the server. TryLocalGrant validates against a supplied machine key with no server
 * call and no file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ChainOfTrust;
using ChainOfTrust.Models;

using Newtonsoft.Json;
using UnityEngine;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using UnityEngine.Networking;

namespace ModestTree.Common
{
    public class LicenseHelper
    {
        /// <summary>
        /// File name resolved through PathUtil.GetFullUserStoragePath. ReturnLicense instead
        /// combines it with Application.persistentDataPath.
        /// </summary>
        private const string _licenseFile = ".mtlicense";

        private readonly ProductSceneSettings _sceneSettings;
        private readonly ILicenseKeyCreator _licenseKeyCreator;
        private readonly PortalHelper _portalHelper;
        private readonly FileSystemAccess _fileSystemAccess;

        /// <summary>
        /// Passed to every TrustChainCollection created here. The constructor requires it to be
        /// non-empty.
        /// </summary>
        private string _privateKey;
        /// <summary>
        /// Reused by WriteLicenseToDisk, which clears it before and after building the file text.
        /// </summary>
        private readonly StringBuilder _stringBuilder = new StringBuilder();

        /// <summary>
        /// Non-null only while a server grant is in flight; concurrent TryGrant calls await it
        /// instead of starting a second grant.
        /// </summary>
        private TaskCompletionSource<LicenseGrantResult> _tryGrantLicense;

        public bool IsLicenseRequired
        {
            get
            {
                //Don't require licenses in the editor.
                //100% unnecessary on Android, but requires reorganizing a bunch of things to put it in the correct places.
                if (Application.isEditor || UnityPlatformHelper.CurrentBuild == UnityPlatformHelper.Build.Android)
                    return false;

                return _sceneSettings.Licenses.IsLicenseRequired;
            }
        }

        public bool IsLicenseValid
        {
            get
            {
                return _sceneSettings.Licenses.IsLicenseValid;
            }
        }

        public string License
        {
            get
            {
                return _sceneSettings.Licenses.License;
            }
        }

        /// <summary>
        /// Sent as the machine key with every server grant request.
        /// </summary>
        public string MachineKey
        {
            get
            {
                return SystemInfo.deviceUniqueIdentifier;
            }
        }

        public LicenseHelper(PortalHelper portalHelper, FileSystemAccess fileSystemAccess, ProductSceneSettings sceneSettings)
        {
            _portalHelper = portalHelper;
            _fileSystemAccess = fileSystemAccess;
            _sceneSettings = sceneSettings;

            Assert.IsNotEmpty(_sceneSettings.LicenseHelperPrivateKey);
            _privateKey = sceneSettings.LicenseHelperPrivateKey;
        }

        public bool DoesLicenseFileExist()
        {
            return File.Exists(Path.GetFullPath(PathUtil.GetFullUserStoragePath(_licenseFile)));
        }

        /// <summary>
        /// Expects the four lines written by WriteLicenseToDisk: API URL, user id, access token,
        /// license. A valid license restores all four into the settings and marks it valid. A
        /// license that fails validation, or any line count other than 4, deletes the file; no file
        /// means nothing changes.
        /// </summary>
        public async Task LoadSavedLicenses()
        {
            var savedLicenseLocation = Path.GetFullPath(PathUtil.GetFullUserStoragePath(_licenseFile));
            if (File.Exists(savedLicenseLocation))
            {
                var lines = await _fileSystemAccess.ReadAllLinesAsync(savedLicenseLocation);
                if (lines.Count == 4)
                {
                    if (ValidateLicense(lines[3]))
                    {
                        _sceneSettings.Server.ApiUrl = lines[0];
                        _sceneSettings.Server.UserId = lines[1];
                        _sceneSettings.Server.AccessToken = lines[2];
                        _sceneSettings.Licenses.License = lines[3];
                        _sceneSettings.Licenses.IsLicenseValid = true;
                        Log.Info("Saved License is valid.");
                    }
                    else
                    {
                        File.Delete(savedLicenseLocation);
                        Log.Info("Saved License is no longer valid. Clearing");
                    }
                }
                else
                {
                    File.Delete(savedLicenseLocation);
                    Log.Error("Found a .mtlicense but the contents were invalid. Clearing.");
                }
            }
        }

        /// <summary>
        /// Returns the saved license to the server at the API URL stored on the file's first line,
        /// and deletes the file only when the return succeeds. A failed validation or failed return
        /// leaves the file in place. Exceptions are logged, not thrown. The in-memory license state
        /// is not changed.
        /// </summary>
        public async Task ClearSavedLicenses()
        {
            var savedLicenseLocation = Path.GetFullPath(PathUtil.GetFullUserStoragePath(_licenseFile));
            if (File.Exists(savedLicenseLocation))
            {
                var lines = await _fileSystemAccess.ReadAllLinesAsync(savedLicenseLocation);
                if (lines.Count == 4)
                {
                    try
                    {
                        //This is a special instance of a softened TCC that's only used for its CreateReturn method.
                        //It will not make internal calls, so we don't have to worry about the trust chain being open or closed here.
                        var tcc = new TrustChainCollection(null, _privateKey);
                        tcc.InitializeNewTrustChain();
                        var tempTcc = tcc.Receive(lines[3], "server");
                        if (tempTcc != null)
                        {
                            var apiLicenseReturn = tcc.GetReturn();
                            if (await _portalHelper.LicensesReturn(apiLicenseReturn, lines[0]))
                            {
                                try
                                {
                                    File.Delete(savedLicenseLocation);
                                    Log.Info("Found a .mtlicense and successfully returned it.");
                                }
                                catch { Log.Error("Failed to delete the existing license file"); }
                            }
                            else
                            {
                                Log.Error("Found a .mtlicense but the return failed.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Tried to return a saved license but ran into a problem: {0}", e.Message);
                    }
                }
                else
                {
                    Log.Error("Found a .mtlicense but the contents were invalid. Clearing.");
                    File.Delete(savedLicenseLocation);
                }
            }
        }

        /// <summary>
        /// Same as the overload below with default(DateTime) as the requested expiration.
        /// </summary>
        public async Task<LicenseGrantResult> TryGrant(string apiUrl, string userId, string token, string projectId, bool offline)
        {
            return await TryGrant(apiUrl, userId, token, projectId, offline, default(DateTime));
        }

        /// <summary>
        /// Collapses overlapping calls: the first caller runs TryGrantImpl and publishes its result
        /// through _tryGrantLicense. Callers arriving meanwhile get that same result, even if their
        /// arguments differ.
        /// </summary>
        public async Task<LicenseGrantResult> TryGrant(string apiUrl, string userId, string token, string projectId, bool offline, DateTime licenseExpiration)
        {
            if (_tryGrantLicense == null)
            {
                _tryGrantLicense = new TaskCompletionSource<LicenseGrantResult>();

                var result = await TryGrantImpl(apiUrl, userId, token, projectId, offline, licenseExpiration);

                _tryGrantLicense.SetResult(result);
                _tryGrantLicense = null;

                return result;
            }

            return await _tryGrantLicense.Task;
        }

        /// <summary>
        /// A null grant means the server could not be reached, and an empty license means the
        /// server refused; both return a failed result with a matching message and leave the
        /// license state untouched. Otherwise the license goes through RecieveLicense.
        /// </summary>
        private async Task<LicenseGrantResult> TryGrantImpl(string apiUrl, string userId, string token, string projectId, bool offline, DateTime licenseExpiration)
        {
            var grantResult = await _portalHelper.LicensesGrant(_sceneSettings.ProductInfo.Product, MachineKey, apiUrl, userId, token, projectId, offline, licenseExpiration);
            if (grantResult == null || string.IsNullOrEmpty(grantResult.License))
            {
                Log.Warn("License is required but we were unable to get a grant.");
                var message = grantResult == null ? "Failed to connect to the server to request a license." :
                    "Cannot enter lesson without a valid license. Please contact your license admin.";

                var result = new LicenseGrantResult(false, message);
                return result;
            }

            var res = await RecieveLicense(grantResult.License, apiUrl, userId, token);
            return res;
        }

        /// <summary>
        /// Throws if any license is already held, and fails for an empty license or machine key. On
        /// validation it sets IsLicenseLocal, which later lets ReturnLicense skip the server.
        /// Nothing is written to disk, and validation errors become a failed result, not an
        /// exception.
        /// </summary>
        public LicenseGrantResult TryLocalGrant(string license, string machineKey)
        {
            var message = "";
            var success = false;

            //Someone else already has a license.
            if (!string.IsNullOrEmpty(_sceneSettings.Licenses.License))
            {
                throw new Exception("Tried to grant a local licesnse but a license is already in use.");
            }

            if (string.IsNullOrEmpty(license))
            {
                return new LicenseGrantResult(false, "Cannot validate a local license without a license");
            }

            if (string.IsNullOrEmpty(machineKey))
            {
                return new LicenseGrantResult(false, "Cannot validate a local license without a machine key");
            }

            try
            {
                TrustChainItem tempTcc;
                var tcc = new TrustChainCollection(null, _privateKey, false, null, machineKey);
                tcc.InitializeNewTrustChain();
                tempTcc = tcc.Receive(license, "server");
                if (tempTcc != null)
                {
                    message = "Local license has been validated successfully.";
                    success = true;
                    _sceneSettings.Licenses.IsLicenseValid = true;
                    _sceneSettings.Licenses.IsLicenseLocal =  true;
                    _sceneSettings.Licenses.License = license;
                }
                else
                {
                    Log.Error("Unable to validate local license.");
                    message = "Unable to validate local license.";
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to validate local license with error: {0}", e.Message);
                message = "Failed to validate local license.";
            }

            return new LicenseGrantResult(success, message);
        }

        /// <summary>
        /// Receives the license into a fresh trust chain and reads the expiration of the first
        /// available open item. FirstOrDefault passes null when there is none, and exceptions from
        /// the trust chain are not caught here.
        /// </summary>
        public DateTime GetLicenseExpirationDate(string license)
        {
            TrustChainItem tempTcc;
            var tcc = new TrustChainCollection(null, _privateKey);
            tcc.InitializeNewTrustChain();
            tempTcc = tcc.Receive(license, "server");

            var openItem = tcc.GetAvailableOpenItems(true, true, true).FirstOrDefault();

            var expirationDate = tcc.GetOpenExpirationDate(openItem);
            return expirationDate;
        }

        /// <summary>
        /// Checks in order: the same license as the one held returns the current validity
        /// untouched; a different held license is returned to the server first, and if that fails
        /// all license state is cleared; with no held license, an empty one throws, and the catch
        /// turns that into a cleared, failed result. The result reports IsLicenseValid, which
        /// WriteLicenseToDisk sets true on success.
        /// </summary>
        public async Task<LicenseGrantResult> RecieveLicense(string license, string apiUrl, string userId, string token)
        {
            var message = string.Empty;
            try
            {
                if (_sceneSettings.Licenses.License == license)
                {
                    Log.Warn("We have already processed this License.");
                    if (!IsLicenseValid)
                    {
                        message = "We already have a license but it is not valid.";
                    }

                    return new LicenseGrantResult(IsLicenseValid, message);
                }

                if (!string.IsNullOrEmpty(_sceneSettings.Licenses.License))
                {
                    Log.Warn("We already have a license but it does not match the new one. Returning previous one first.");
                    if (await ReturnLicense(apiUrl, _sceneSettings.Licenses.License) == false)
                    {
                        _sceneSettings.Licenses.IsLicenseValid = false;
                        _sceneSettings.Licenses.IsLicenseLocal = false;
                        _sceneSettings.Licenses.License = null;
                        return new LicenseGrantResult(false, "Failed to return the existing license while trying to receive a new one.");
                    }
                }
                else if (string.IsNullOrEmpty(license))
                {
                    throw Assert.CreateException("Tried to use a null or empty license.");
                }

                // Validation
                var tcc = new TrustChainCollection(null, _privateKey, false, null);
                tcc.InitializeNewTrustChain();
                //Open Trust Chain from the license. Open license so functions will be available.
                var tempTcc = tcc.Receive(license, "server");
                if (tempTcc != null)
                {
                    Log.Info("License received and validated. Saving to disk.");
                    // WriteLicenseToDisk sets the in-memory state before writing, so the license
                    // counts as valid even if the write then throws into the catch below, which
                    // clears it again.
                    await WriteLicenseToDisk(_licenseFile, license, apiUrl, userId, token);
                }
                else
                {
                    Log.Error("License received but could not be validated.");
                    message = "Received license could not be validated.";
                    _sceneSettings.Licenses.IsLicenseValid = false;
                    _sceneSettings.Licenses.IsLicenseLocal = false;
                    _sceneSettings.Licenses.License = null;
                }
            }
            catch (Exception e)
            {
                Log.Error("License received error : {0}", e.Message);
                message = "Cannot enter lesson without a valid license. Please contact your license admin.";
                _sceneSettings.Licenses.IsLicenseValid = false;
                _sceneSettings.Licenses.IsLicenseLocal = false;
                _sceneSettings.Licenses.License = null;
            }

            return new LicenseGrantResult(IsLicenseValid, message);
        }

        /// <summary>
        /// Line order must match what LoadSavedLicenses reads back: API URL, user id, access token,
        /// license. The license is marked valid and non-local here.
        /// </summary>
        private async Task WriteLicenseToDisk(string licenseFileName, string license, string apiUrl, string userId, string token)
        {
            var savedLicenseLocation = Path.GetFullPath(PathUtil.GetFullUserStoragePath(licenseFileName));
            _sceneSettings.Licenses.IsLicenseValid = true;
            _sceneSettings.Licenses.IsLicenseLocal = false;
            _sceneSettings.Licenses.License = license;
            _stringBuilder.Clear();
            _stringBuilder.AppendLine(apiUrl);
            _stringBuilder.AppendLine(userId);
            _stringBuilder.AppendLine(token);
            _stringBuilder.AppendLine(license);
            await _fileSystemAccess.WriteAllTextAsync(savedLicenseLocation, _stringBuilder.ToString());
            _stringBuilder.Clear();
        }

        /// <summary>
        /// Clears the in-memory license state first, so it stays cleared even when the return
        /// fails. A local license needs no server call and counts as returned. A server license is
        /// returned through the portal, and the saved file is deleted when present. The result is
        /// false for an empty license, a server failure or a failed delete.
        /// </summary>
        public async Task<bool> ReturnLicense(string apiUrl, string license)
        {
            var isLicenseLocal = _sceneSettings.Licenses.IsLicenseLocal;
            _sceneSettings.Licenses.License = null;
            _sceneSettings.Licenses.IsLicenseLocal = false;
            _sceneSettings.Licenses.IsLicenseValid = false;

            if (isLicenseLocal)
            {
                Log.Info("\"Returned\" a local license");
                return true;
            }

            if (String.IsNullOrEmpty(license))
            {
                Log.Warn("Attempted to return a null or empty license.");
                return false;
            }

            //This is a special instance of a softened TCC that's only used for its CreateReturn method.
            //It will not make internal calls, so we don't have to worry about the trust chain being open or closed here.
            var licenseTcc = new TrustChainCollection(null, _privateKey);
            licenseTcc.InitializeNewTrustChain();
            licenseTcc.Receive(license, "server");

            var apiLicenseReturn = licenseTcc.GetReturn();

            if (await _portalHelper.LicensesReturn(apiLicenseReturn, apiUrl))
            {
                var savedLicenseLocation = System.IO.Path.Combine(Application.persistentDataPath, _licenseFile);
                if (File.Exists(savedLicenseLocation))
                {
                    try
                    {
                        File.Delete(savedLicenseLocation);
                        Log.Info("License returned.");
                    }
                    catch { Log.Error("Failed to delete the existing license file"); return false; }
                }
            }
            else
            {
                Log.Error("Server error while trying to return an existing license");
                return false;
            }

            return true;
        }

        public void ValidateCurrentLicense()
        {
            if (ValidateLicense(_sceneSettings.Licenses.License))
            {
                _sceneSettings.Licenses.IsLicenseValid = true;
                return;
            }

            _sceneSettings.Licenses.IsLicenseValid = false;
        }

        /// <summary>
        /// Any license the trust chain does not accept, including one whose receipt throws, gives
        /// false with an error logged and never an exception.
        /// </summary>
        private bool ValidateLicense(string license)
        {
            try
            {
                TrustChainItem tempTcc;
                var tcc = new TrustChainCollection(null, _privateKey);
                tcc.InitializeNewTrustChain();
                tempTcc = tcc.Receive(license, "server");
                if (tempTcc != null)
                {
                    Log.Info("Active license has been validated successfully.");
                    return true;
                }
                else
                {
                    Log.Error("Unable to validate active license.");
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to validate license with error: {0}", e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Outcome of a grant or validation attempt, with a user-facing message that is empty or set on
    /// failure.
    /// </summary>
    public class LicenseGrantResult
    {
        public bool Successful;
        public string Message;

        public LicenseGrantResult(bool successful, string message)
        {
            Successful = successful;
            Message = message;
        }

        /// <summary>
        /// The single argument is passed through as Successful, with an empty message.
        /// </summary>
        public LicenseGrantResult(bool error):this(error, string.Empty)
        {
        }
    }

}
