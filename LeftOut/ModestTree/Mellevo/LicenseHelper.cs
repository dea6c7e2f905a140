/*
 * Manages a product license for the running app. It asks a portal for a grant tied to this device,
 * checks a license token by passing it to a TrustChainCollection, hands licenses back to the
 * portal, and keeps a four-line file in user storage. State lives in the ProductSceneSettings
 * object fetched at construction, and the methods read and overwrite its Licenses and Server
 * sections. TryGrant leads through TryGrantImpl to RecieveLicense, which validates the token,
 * updates the settings and saves the file. LoadSavedLicenses restores from that file, and
 * ClearSavedLicenses returns a saved license to the portal.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ChainOfTrust;
using ModestTree;

using System.Security.Cryptography;

namespace ModestTree.Mellevo
{
    public class LicenseHelper
    {
        /// <summary>
        /// File name of the saved license; every method except ReturnLicense resolves it through
        /// PathUtil.GetFullUserStoragePath.
        /// </summary>
        const string _liscenseFile = ".mtlicense";
        readonly PortalHelper _portalHelper;
        /// <summary>
        /// A 2048-bit RSA key pair exported as XML with its private parameters, created anew by
        /// each instance and passed to every TrustChainCollection it builds.
        /// </summary>
        string _privateKey;
        
        public bool IsLicenseRequired
        {
            get
            {
                // Inside the Unity editor a license is never required, whatever the scene settings
                // say.
                if(UnityEngine.Application.isEditor)
                {
                    return false;
                }
                return _sceneSettings.Licenses.IsLiscenseRequired;
            }
        }
        public bool IsLicenseValid { get { return _sceneSettings.Licenses.IsLicenseValid; }}
        public string License { get { return _sceneSettings.Licenses.License; }}
        /// <summary>
        /// Unity's per-device identifier, sent to the portal with each grant request.
        /// </summary>
        public string MachineKey { get { return UnityEngine.SystemInfo.deviceUniqueIdentifier; }}

        ProductSceneSettings _sceneSettings;
        /// <summary>
        /// Reused by RecieveLicense and cleared both before and after each file write.
        /// </summary>
        readonly StringBuilder _stringBuilder = new StringBuilder();

        /// <summary>
        /// Non-null only while a grant is in flight; overlapping TryGrant calls await its task
        /// instead of starting a second request.
        /// </summary>
        TaskCompletionSource<bool> _tryGrantLicense;


        public LicenseHelper(PortalHelper portalHelper)
        {
            _portalHelper = portalHelper;
            _sceneSettings = ProductSceneSettings.GetSceneSettings();

            var rsa = new RSACryptoServiceProvider(2048);
            _privateKey = rsa.ToXmlString(true);
        }

        public bool DoesLicenseFileExist()
        {
            var path = Path.GetFullPath(PathUtil.GetFullUserStoragePath(_liscenseFile));
            return File.Exists(path);
        }

        public async Task LoadSavedLicenses()
        {
            var path = Path.GetFullPath(PathUtil.GetFullUserStoragePath(_liscenseFile));
            if (File.Exists(path))
            {
                var lines = await PathUtil.ReadAllLinesAsync(path);
                // A usable file has exactly four lines, in the order RecieveLicense writes them:
                // API URL, user id, login token, license. Any other count is treated as corrupt.
                if (lines.Count == 4)
                {
                    if (ValidateLicense(lines[3]))
                    {
                        _sceneSettings.Server.ApiUrl = lines[0];
                        _sceneSettings.Server.UserId = lines[1];
                        _sceneSettings.Server.LoginToken = lines[2];
                        _sceneSettings.Licenses.License = lines[3];
                        _sceneSettings.Licenses.IsLicenseValid = true;
                        Log.Info("Saved License is valid.");
                        // The file is deleted in each of the three outcomes, including a
                        // successful load, so a saved file is read at most once.
                        File.Delete(path);
                    }
                    else
                    {
                        Log.Info("Saved License is no longer valid. Clearing");
                        File.Delete(path);
                    }
                }
                else
                {
                    Log.Error("Found a .mtlicense but the contents were inavlid. Clearing.");
                    File.Delete(path);
                }
            }
        }

        public async Task ClearSavedLicenses()
        {
            var path = Path.GetFullPath(PathUtil.GetFullUserStoragePath(_liscenseFile));
            if (File.Exists(path))
            {
                var lines = await PathUtil.ReadAllLinesAsync(path);
                if (lines.Count == 4)
                {
                    try
                    {
                        // A non-null Receive result counts as acceptance, and only then is a
                        // return sent to the portal using the API URL stored on the first line.
                        var trustCollection =
                            new TrustChainCollection(null, _privateKey, false, null);
                        trustCollection.InitializeNewTrustChain();
                        var license = trustCollection.Receive(lines[3], "server");
                        if (license != null)
                        {
                            var returnApi = trustCollection.GetReturn();
                            if (await _portalHelper.LicensesReturn(returnApi, lines[0]))
                            {
                                Log.Info("Found a .mtlicense and successfully returned it.");
                            }
                            else
                            {
                                Log.Error("Found a .mtlicense but the return failed.");
                            }
                        }
                        // Runs whether or not the portal return succeeded, but is skipped if
                        // anything above throws, which leaves the file in place.
                        File.Delete(path);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Tried to return a saved license but ran into a problem: {0}", e.Message);
                    }
                }
                else
                {
                    Log.Error("Found a .mtlicense but the contents were inavlid. Clearing.");
                    File.Delete(path);
                }
            }
        }

        public async Task<bool> TryGrant(string apiUrl, string userId, string token)
        {
            // Example: two overlapping calls. The first creates the source and runs the grant; the
            // second sees it non-null and awaits the same result, so only one portal request is
            // made.
            if(_tryGrantLicense == null)
            {
                _tryGrantLicense = new TaskCompletionSource<bool>();

                var result = await TryGrantImpl(apiUrl,userId,token);
                _tryGrantLicense.SetResult(result);
                // Reset after completion so the next call starts a fresh grant instead of reusing
                // this result.
                _tryGrantLicense = null;
                return result;
            }

            return await _tryGrantLicense.Task;
        }

        async Task<bool> TryGrantImpl(string apiUrl, string userId, string token)
        {
            var licenseToken = await _portalHelper.LicensesGrant
                (_sceneSettings.ProductInfo.Product, MachineKey, apiUrl, userId, token);
            // A null or empty token from the portal means no grant; RecieveLicense is not called
            // and the settings are left as they were.
            if (string.IsNullOrEmpty(licenseToken))
            {
                Log.Warn("License is required but we were unable to get a grant.");
                return false;
            }
            else
            {
                return await RecieveLicense(licenseToken, apiUrl, userId, token);
            }
        }

        public async Task<bool> RecieveLicense(string license, string apiUrl, string userId, string token)
        {
            try
            {
                // If the stored license and the argument are both null, this branch matches and
                // returns the current flag without throwing.
                if (_sceneSettings.Licenses.License == license)
                {
                    Log.Warn("We have already processed this License.");
                    return IsLicenseValid;
                }
                else if (!string.IsNullOrEmpty(_sceneSettings.Licenses.License))
                {
                    Log.Warn("We already have a license but it does not match the new one. Returning previous one first.");
                    // Example: stored license A, new license B. A is handed back through
                    // ReturnLicense, which also clears the stored license and flag, and then B is
                    // validated below.
                    await ReturnLicense(apiUrl, _sceneSettings.Licenses.License);
                }
                else if (string.IsNullOrEmpty(license))
                {
                    throw Assert.CreateException("Tried to use a null or empty license.");
                }

                var trustCollection = new TrustChainCollection(null, _privateKey, false, null);
                trustCollection.InitializeNewTrustChain();
                // The settings are updated before the file write, so if the write throws, the
                // catch below clears them again.
                if (trustCollection.Receive(license, "server") != null)
                {
                    Log.Info("License received and validated. Saving to disk.");
                    var outputPath = Path.GetFullPath(PathUtil.GetFullUserStoragePath(_liscenseFile));
                    _sceneSettings.Licenses.IsLicenseValid = true;
                    _sceneSettings.Licenses.License = license;

                    // using the string builder here to avoid excessive allocation from LINQ
                    _stringBuilder.Clear();
                    _stringBuilder.AppendLine(apiUrl);
                    _stringBuilder.AppendLine(userId);
                    _stringBuilder.AppendLine(token);
                    _stringBuilder.AppendLine(license);
                    // Writes the same four-line layout that LoadSavedLicenses and
                    // ClearSavedLicenses read back, one value per line.
                    await PathUtil.WriteAllTextAsync(outputPath, _stringBuilder.ToString());
                    _stringBuilder.Clear();
                }
                else
                {
                    Log.Error("License received but could not be validated.");
                    _sceneSettings.Licenses.IsLicenseValid = false;
                    _sceneSettings.Licenses.License = null;
                }

                return IsLicenseValid;
            }
            catch (Exception e)
            {
                // Any failure, including the empty-license assertion, ends with the license
                // cleared and false returned.
                Log.Error("License received error : {0}", e.Message);
                _sceneSettings.Licenses.IsLicenseValid = false;
                _sceneSettings.Licenses.License = null;
                return false;
            }
        }

        public async Task ReturnLicense(string apiUrl, string license)
        {
            // Cleared before anything else, so even an empty argument leaves no active license.
            _sceneSettings.Licenses.License = null;
            _sceneSettings.Licenses.IsLicenseValid = false;

            if (string.IsNullOrEmpty(license))
            {
                Log.Warn("Attempted to return a null or empty license.");
                return;
            }

            var trustCollection = new TrustChainCollection(null, _privateKey, false, null);
            trustCollection.InitializeNewTrustChain();
            // The Receive result is not checked here; GetReturn is called regardless, and any
            // exception propagates to the caller.
            trustCollection.Receive(license, "server");
            var returnApi = trustCollection.GetReturn();
            await _portalHelper.LicensesReturn(returnApi, apiUrl);
            Log.Info("License returned.");
            
            // and now delete the file
            var licenseOnDisk = Path.Combine(UnityEngine.Application.persistentDataPath, _liscenseFile);
            // This path is built from Unity's persistentDataPath rather than through
            // PathUtil.GetFullUserStoragePath.
            if (File.Exists(licenseOnDisk))
            {
                File.Delete(licenseOnDisk);
            }
        }

        public void ValidateCurrentLicense()
        {
            // Refreshes only the validity flag from the stored license; the license string itself
            // is left unchanged.
            if (ValidateLicense(_sceneSettings.Licenses.License))
            {
                _sceneSettings.Licenses.IsLicenseValid = true;
            }
            else
            {
                _sceneSettings.Licenses.IsLicenseValid = false;
            }
        }

        /// <summary>
        /// Returns true only when Receive yields non-null; any exception is logged and counted as
        /// invalid.
        /// </summary>
        bool ValidateLicense(string license)
        {
            try
            {
                var trustCollection = new TrustChainCollection(null, _privateKey, false, null);
                trustCollection.InitializeNewTrustChain();
                if (trustCollection.Receive(license, "server") != null)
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
            catch(Exception e)
            {
                Log.Error("Failed to validate license with error: {0}", e.Message);
                return false;
            }
        }
    }
}
