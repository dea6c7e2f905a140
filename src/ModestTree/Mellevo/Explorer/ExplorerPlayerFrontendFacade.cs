/*
 * Starts the frontend after settling license state, and cancels its work on shutdown.
 * InitializeFrontend replaces the cancellation token source and waits a frame. It then loads or
 * validates licenses as needed, returns and clears them when online, waits another frame, and
 * hands the new token to the controller. Dispose cancels that token.
 */
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using Zenject;
using Log = ModestTree.Log;

namespace ModestTree.Mellevo.Explorer;

public class ExplorerPlayerFrontendFacade : Kernel
{
    public class Factory : PlaceholderFactory<ExplorerPlayerFrontendFacade>;

    private readonly ExplorerPlayerFrontendController _controller;
    private readonly ProductSceneSettings _sceneSettings;
    private readonly LicenseHelper _licenseHelper;
    /// <summary>
    /// Null until InitializeFrontend runs. A repeat call cancels the earlier source before
    /// replacing it, so only the latest start holds a live token.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    public ExplorerPlayerFrontendFacade(
        ExplorerPlayerFrontendController controller,
        ProductSceneSettings sceneSettings,
        LicenseHelper licenseHelper)
    {
        _controller = controller;
        _sceneSettings = sceneSettings;
        _licenseHelper = licenseHelper;
    }

    public override void Initialize()
    {
        Log.Info($"Entering frontend with the following settings:\n{_sceneSettings}");

        base.Initialize();
    }

    public override void Dispose()
    {
        Log.Info($"Exiting frontend with the following settings:\n{_sceneSettings}");

        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = null;

        base.Dispose();
    }

    public async Task InitializeFrontend()
    {
        using var profilerZone = Profiling.ZoneHandle.Auto("InitializeFrontend");

        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();

        await Awaiters.NextFrame;

        // Example: offline, with a required license that is not yet valid, saved licenses are
        // loaded. If that makes the license valid, the next block skips validation, and the online
        // block is skipped as well.
        if (_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid
            && _sceneSettings.Server.OfflineMode)
        {
            await _licenseHelper.LoadSavedLicenses();
        }

        if (_licenseHelper.IsLicenseRequired && !_licenseHelper.IsLicenseValid
            && !string.IsNullOrEmpty(_sceneSettings.Licenses.License))
        {
            _licenseHelper.ValidateCurrentLicense();
        }

        // Online, a valid license is returned to the server, and saved licenses are cleared even
        // when none was valid.
        if (_licenseHelper.IsLicenseRequired && !_sceneSettings.Server.OfflineMode)
        {
            if (_licenseHelper.IsLicenseValid)
            {
                await _licenseHelper.ReturnLicense(ApiHelper.ApiUrl, _licenseHelper.License);
            }

            await _licenseHelper.ClearSavedLicenses();
        }

        await Awaiters.NextFrame;

        _controller.StartFrontend(_cancellationTokenSource.Token);
    }
}
