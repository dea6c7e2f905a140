/*
 * Runs a server-address picker that is mirrored across every registered view, keeping one shared
 * state (_fullUrl plus the _url, _api and _port field texts and the advanced-mode flag) and
 * copying each edit from the view it came from to the others. StartServerSelect shows the views
 * and splits the incoming address into the fields through UpdateApiUrlFields. It then starts a
 * background probe that queries server info each time _fullUrl changes, and loops until Continue
 * is pressed or the caller cancels. Every field edit flows back through UpdateApiUrlValue, which
 * rebuilds _fullUrl. Only views registered before StartServerSelect runs are shown and filled by
 * that call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Holds no per-view state of its own beyond the list of views; all views read and write the
    /// same address fields below.
    /// </summary>
    public class ServerSelectController : DisposableCollectorBase
    {
        private readonly ProductVersionController _productVersionController;
        private readonly ProxySettingsController _proxySettingsController;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly SavedSettingsHelper _savedSettingsHelper;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;
        /// <summary>
        /// Every show, hide, layout and field update loops over this list; there is no duplicate
        /// check, so registering a view twice doubles its subscriptions and its updates.
        /// </summary>
        private readonly List<ServerSelectView> _activeViews = new List<ServerSelectView>();
        /// <summary>
        /// Plain subjects do not replay, so a Continue or Proxy press made before StartServerSelect
        /// subscribes with FirstAsync is lost.
        /// </summary>
        private readonly Subject<Unit> _continueStream = new Subject<Unit>();
        private readonly Subject<Unit> _proxyStream = new Subject<Unit>();

        /// <summary>
        /// The assembled address that is probed and finally saved; _url, _api and _port mirror the
        /// three text fields it is split into.
        /// </summary>
        private string _fullUrl;
        private string _url;
        private string _api;
        private string _port;

        /// <summary>
        /// Toggled by the advanced button; it decides which fields are visible, where Tab may move,
        /// and how the address is split and rebuilt.
        /// </summary>
        private bool _usingAdvancedSettings;

        public ServerSelectController(
            ProductVersionController productVersionController,
            ProxySettingsController proxySettingsController,
            ProductSceneSettings sceneSettings,
            SavedSettingsHelper savedSettingsHelper,
            AsyncProcessor asyncProcessor,
            PortalHelper portalHelper)
        {
            _productVersionController = productVersionController;
            _proxySettingsController = proxySettingsController;
            _sceneSettings = sceneSettings;
            _savedSettingsHelper = savedSettingsHelper;
            _asyncProcessor = asyncProcessor;
            _portalHelper = portalHelper;
        }

        /// <summary>
        /// Each subscription is tied to the view through AddTo, so removing a view with
        /// UnregisterView only drops it from the loops and leaves its handlers in place.
        /// </summary>
        public void RegisterView(ServerSelectView view)
        {
            _activeViews.Add(view);

            view.Panel.ResetServerButton.Events.ControlPress
                .Subscribe(() =>
                    OnResetServerButtonPressed())
                .AddTo(view);

            view.Panel.ContinueButton.Events.ControlPress
                .Subscribe(() =>
                    OnContinueButtonPressed())
                .AddTo(view);

            view.Panel.ProxyButton.Events.ControlPress
                .Subscribe(() =>
                    OnProxyButtonPressed())
                .AddTo(view);

            view.Panel.AdvancedFieldButton.Events.ControlPress
                .Subscribe(() =>
                    OnAdvancedFieldButtonPressed())
                .AddTo(view);

            view.Panel.ServerUrlField.ValueChangeStream.Subscribe(_ =>
                {
                    OnServerUrlValueChanged(view);
                })
                .AddTo(view);

            // The last argument names the field Tab moves to, giving the cycle Url to Api to Port
            // and back to Url.
            view.Panel.ServerUrlField.Events.KeyDown
                .Subscribe(args =>
                {
                    OnKeyDown(args, view, Fields.Api);
                })
                .AddTo(view);

            view.Panel.ServerUrlField.Events.FocusGained
                .Subscribe(() =>
                    OnServerUrlFocusGained())
                .AddTo(view);

            view.Panel.ServerUrlField.Events.FocusLost
                .Subscribe(() =>
                    OnServerUrlFocusLost())
                .AddTo(view);

            view.Panel.ServerApiField.ValueChangeStream.Subscribe(_ =>
                {
                    OnServerApiValueChanged(view);
                })
                .AddTo(view);

            view.Panel.ServerApiField.Events.KeyDown
                .Subscribe(args =>
                {
                    OnKeyDown(args, view, Fields.Port);
                })
                .AddTo(view);

            view.Panel.ServerApiField.Events.FocusGained
            .Subscribe(() =>
                OnServerApiFocusGained())
            .AddTo(view);

            view.Panel.ServerApiField.Events.FocusLost
                .Subscribe(() =>
                    OnServerApiFocusLost())
                .AddTo(view);

            view.Panel.ServerPortField.ValueChangeStream.Subscribe(_ =>
                {
                    OnServerPortValueChanged(view);
                })
                .AddTo(view);

            view.Panel.ServerPortField.Events.KeyDown
                .Subscribe(args =>
                {
                    OnKeyDown(args, view, Fields.Url);
                })
                .AddTo(view);

            view.Panel.ServerPortField.Events.FocusGained
                .Subscribe(() =>
                    OnServerPortFocusGained())
                .AddTo(view);

            view.Panel.ServerPortField.Events.FocusLost
                .Subscribe(() =>
                    OnServerPortFocusLost())
                .AddTo(view);
        }

        public void UnregisterView(ServerSelectView view)
        {
            _activeViews.Remove(view);
        }

        /// <summary>
        /// Returns once Continue is pressed, after storing the chosen address; on cancellation it
        /// hides the views and throws OperationCanceledException.
        /// </summary>
        public async Task StartServerSelect(string serverUrl, string error, CancellationToken token)
        {
            Show();

            _fullUrl = serverUrl;
            UpdateApiUrlFields();

            if (!string.IsNullOrEmpty(error))
            {
                // For an error of "timeout" the status reads "Encountered the following error:
                // 'timeout'." followed by a second line, in the error color.
                SetStatusText($"Encountered the following error: '{error}'.\nAttempt connecting to another server.", true);
            }

            // Linked so the probe stops either when the caller cancels or when Continue cancels it
            // explicitly.
            var connectivityToken = CancellationTokenSource.CreateLinkedTokenSource(token);
            var connectivityTask = CheckNetworkConnectivityAsync(connectivityToken.Token);

            // Both button tasks are armed before the loop, so a Continue press made while the
            // proxy dialog is open still completes serverUrlPanelTask and ends the next wait at
            // once.
            var serverUrlPanelTask = _continueStream.FirstAsync().ToTask();
            var proxyPanelTask = _proxyStream.FirstAsync().ToTask();
            // An infinite delay never finishes on its own; it only ends, as cancelled, when the
            // token fires, which lets cancellation break the WhenAny wait.
            var cancelTask = Task.Delay(Timeout.Infinite, token);

            while (true)
            {
                var completedTask = await Task.WhenAny(serverUrlPanelTask, proxyPanelTask, cancelTask);
                if (token.IsCancellationRequested)
                {
                    Hide();
                    token.ThrowIfCancellationRequested();
                }
                if (completedTask == serverUrlPanelTask)
                {
                    if (serverUrlPanelTask.IsCompleted)
                    {
                        Hide();

                        // Cancelled on Continue. The caller's token also stops the wait and, through
                        // the linked source, the probe.
                        connectivityToken.Cancel();

                        // The same address is written to the shared API helper, saved through the
                        // portal helper and put into the scene settings.
                        ApiHelper.ApiUrl = _fullUrl;
                        _portalHelper.SaveApiUrl(_fullUrl);
                        _sceneSettings.Server.ApiUrl = _fullUrl;
                        break;
                    }
                }
                else
                {
                    await _proxySettingsController.Configure(token);
                    // The old proxy task has already completed, so a fresh FirstAsync is needed to
                    // wait for the next Proxy press.
                    proxyPanelTask = _proxyStream.FirstAsync().ToTask();
                }
                await Task.Yield();
            }
        }

        /// <summary>
        /// Views are shown first, then the advanced-mode layout is applied to them.
        /// </summary>
        private void Show()
        {
            foreach (var view in _activeViews)
            {
                view.Show();
            }
            UpdateView();
        }

        private void Hide()
        {
            // With its default arguments this clears the status text and resets it to the normal
            // color before the views are hidden.
            SetStatusText();

            foreach (var view in _activeViews)
            {
                view.Hide();
            }
        }

        /// <summary>
        /// Advanced mode shows the API and port panels, highlights the toggle button and its icon,
        /// and moves the option panel from the first anchor panel to the second.
        /// </summary>
        private void UpdateView()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.ServerApiPanel.gameObject.SetActive(_usingAdvancedSettings);
                view.Panel.ServerPortPanel.gameObject.SetActive(_usingAdvancedSettings);
                view.Panel.AdvancedFieldButton.colors = _usingAdvancedSettings ? view.Panel.SelectedColorBlock : view.Panel.DefaultColorBlock;
                view.Panel.AdvancedFieldIcon.Color = _usingAdvancedSettings ? view.Panel.SelectedIconColor : view.Panel.DefaultIconColor;

                var newParent = _usingAdvancedSettings ? view.Panel.OptionPosition2Panel.transform : view.Panel.OptionPosition1Panel.transform;

                // Passing false keeps the option panel's local position, rotation and scale, so it
                // sits the same way inside whichever anchor becomes its parent.
                view.Panel.OptionPanel.transform.SetParent(newParent, false);
            }
        }

        private void OnServerUrlValueChanged(ServerSelectView sourceView)
        {
            // Writing Text on the other views below can raise their change streams too; those
            // calls run this handler for their own field and return here unless that field reports
            // IsModified.
            if (!sourceView.Panel.ServerUrlField.IsModified)
                return;

            _url = sourceView.Panel.ServerUrlField.Text;

            // The rewrite is applied to the shared value and the other views only, so the view
            // being typed in keeps the text as typed; for example "a.legacy.example" becomes
            // "a.server.example".
            if (_url.Contains(".legacy.example"))
                _url = _url.Replace(".legacy.example", ".server.example");

            // _fullUrl is rebuilt on every accepted edit, and the probe picks up the new address
            // on its next one-second pass.
            UpdateApiUrlValue();

            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                    view.Panel.ServerUrlField.Text = _url;
            }
        }

        private void OnServerApiValueChanged(ServerSelectView sourceView)
        {
            if (!sourceView.Panel.ServerApiField.IsModified)
                return;

            _api = sourceView.Panel.ServerApiField.Text;

            UpdateApiUrlValue();

            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                    view.Panel.ServerApiField.Text = _api;
            }
        }

        private void OnServerPortValueChanged(ServerSelectView sourceView)
        {
            if (!sourceView.Panel.ServerPortField.IsModified)
                return;

            _port = sourceView.Panel.ServerPortField.Text;

            UpdateApiUrlValue();

            foreach (var view in _activeViews)
            {
                if (view != sourceView)
                    view.Panel.ServerPortField.Text = _port;
            }
        }

        private void OnServerUrlFocusGained()
        {
            foreach (var view in _activeViews) { view.Panel.ServerUrlBorder.Color = view.Panel.FocusedBorderColor; }
        }

        private void OnServerUrlFocusLost()
        {
            foreach (var view in _activeViews) { view.Panel.ServerUrlBorder.Color = view.Panel.DefaultBorderColor; }
        }

        private void OnServerApiFocusGained()
        {
            foreach (var view in _activeViews) { view.Panel.ServerApiBorder.Color = view.Panel.FocusedBorderColor; }
        }

        private void OnServerApiFocusLost()
        {
            foreach (var view in _activeViews) { view.Panel.ServerApiBorder.Color = view.Panel.DefaultBorderColor; }
        }

        private void OnServerPortFocusGained()
        {
            foreach (var view in _activeViews) { view.Panel.ServerPortBorder.Color = view.Panel.FocusedBorderColor; }
        }

        private void OnServerPortFocusLost()
        {
            foreach (var view in _activeViews) { view.Panel.ServerPortBorder.Color = view.Panel.DefaultBorderColor; }
        }

        /// <summary>
        /// Ignores events already used elsewhere; Tab is always consumed, then focus moves to the
        /// target field with the caret at the end of its text.
        /// </summary>
        private void OnKeyDown(IMgKeyDownArgs args, ServerSelectView view, Fields fieldName)
        {
            if (args.IsUsed)
                return;

            if (args.KeyCode == MgKeys.Tab)
            {
                args.Use();

                switch (fieldName)
                {
                    case Fields.Url:
                    {
                        view.Panel.ServerUrlField.ActivateInputField();
                        view.Panel.ServerUrlField.SelectionFocusPosition = view.Panel.ServerUrlField.Text.Length;

                        return;
                    }

                    case Fields.Api:
                    {
                        // The API and port fields are hidden outside advanced mode, so Tab from
                        // the URL field is consumed there without moving focus.
                        if (_usingAdvancedSettings)
                        {
                            view.Panel.ServerApiField.ActivateInputField();
                            view.Panel.ServerApiField.SelectionFocusPosition = view.Panel.ServerApiField.Text.Length;
                        }

                        return;
                    }

                    case Fields.Port:
                    {
                        if (_usingAdvancedSettings)
                        {
                            view.Panel.ServerPortField.ActivateInputField();
                            view.Panel.ServerPortField.SelectionFocusPosition = view.Panel.ServerPortField.Text.Length;
                        }

                        return;
                    }
                }
            }
        }

        private void OnResetServerButtonPressed()
        {
            // An empty or missing initial address from the scene settings falls back to the
            // built-in default below.
            _fullUrl = _sceneSettings.Server.InitialApiUrl;

            if (string.IsNullOrEmpty(_fullUrl))
                _fullUrl = "https://app.server.example/api/v1";

            UpdateApiUrlFields();
        }

        private void OnContinueButtonPressed()
        {
            // The fields are not re-read here; _fullUrl is rebuilt from the last values stored by
            // the change handlers before Continue is signalled.
            UpdateApiUrlValue();

            _continueStream.OnNext(Unit.Default);
        }

        private void OnProxyButtonPressed()
        {
            _proxyStream.OnNext(Unit.Default);
        }

        private void OnAdvancedFieldButtonPressed()
        {
            // Only the layout changes; the field texts keep their current form until an edit or
            // reset reformats them.
            _usingAdvancedSettings = !_usingAdvancedSettings;

            UpdateView();
        }

        /// <summary>
        /// Update the url, api, and port inputfield fields of all views to state of _fullUrl
        /// </summary>
        private void UpdateApiUrlFields()
        {
            if (UrlUtil.TrySplitUrl(_fullUrl, out var scheme, out var host, out var port, out var api))
            {
                if (_usingAdvancedSettings)
                {
                    // In advanced mode, https is the assumed default and is hidden, but any other
                    // scheme stays visible so that UpdateApiUrlValue can rebuild the same URL from
                    // the field. Basic mode shows the host alone only for an address that it
                    // rebuilds from the host (https, no port, api/v1), and any other address whole.
                    var formattedScheme = scheme == "https://" ? string.Empty : scheme;
                    _url = formattedScheme + host;
                }
                else
                {
                    _url = scheme == "https://" && port == null && api == "api/v1" ? host : _fullUrl;
                }

                // Missing parts become empty fields; a port of 8443 shows as "8443", while no
                // port, or one of zero or less, shows as empty.
                _api = api ?? string.Empty;
                _port = port > 0 ? port.ToString() : string.Empty;
            }
            else
            {
                // An address that cannot be split is shown whole in the URL field, with the API
                // and port fields cleared.
                _url = _fullUrl;
                _api = string.Empty;
                _port = string.Empty;
            }

            foreach (var view in _activeViews)
            {
                view.Panel.ServerUrlField.Text = _url;
                view.Panel.ServerApiField.Text = _api;
                view.Panel.ServerPortField.Text = _port;
            }
        }

        /// <summary>
        /// Update _fullUrl using the current state of the url, api, and port input fields
        /// </summary>
        private void UpdateApiUrlValue()
        {
            // Whitespace around the typed address is dropped before splitting, so " host.example "
            // and "host.example" give the same result.
            var inputUrl = this._url.Trim();

            if (_usingAdvancedSettings)
            {
                var didSplitUrl = UrlUtil.TrySplitUrl(inputUrl, out var scheme, out var host, out var port, out var api);

                // Without a host nothing is rebuilt: _fullUrl keeps its previous value and only
                // the trimmed text is stored.
                if (host == null)
                {
                    _url = inputUrl;
                    return;
                }

                if (scheme == null)
                    scheme = "https://";

                // Parts written in the URL field win over the separate fields; the port field is
                // used only when the URL has no port and its text parses as an integer, so "80a"
                // is ignored.
                if (port == null && int.TryParse(this._port, out var parsedPort))
                    port = parsedPort;

                if (api == null)
                    api = _api;

                _fullUrl = UrlUtil.JoinSplitUrl(scheme, host, port, api);
            }
            else
            {
                if (UrlUtil.TrySplitUrl(inputUrl, out var scheme, out var host, out var port, out var api))
                {
                    if (string.IsNullOrEmpty(scheme))
                        scheme = "https://";

                    if (string.IsNullOrEmpty(api))
                        api = "api/v1";

                    _fullUrl = UrlUtil.JoinSplitUrl(scheme, host, port, api);
                }
                else
                {
                    // Text that cannot be split is used as the address unchanged.
                    _fullUrl = inputUrl;
                }
            }
        }

        /// <summary>
        /// Each view gets the sprite and tooltip from its own panel; ConnectionState.None hides the
        /// status image and leaves the sprite null and the tooltip empty.
        /// </summary>
        private void UpdateNetworkConnectivity(ConnectionState state)
        {
            foreach (var view in _activeViews)
            {
                var tooltipText = string.Empty;

                Sprite sprite = null;
                switch (state)
                {
                    case ConnectionState.NotConnected:
                    {
                        sprite = view.Panel.NoConnectionSprite;
                        tooltipText = "No connection to server";

                        break;
                    }

                    case ConnectionState.Unsecure:
                    {
                        sprite = view.Panel.UnsecureConnectionSprite;
                        tooltipText = "Unsecure connection to server";

                        break;
                    }

                    case ConnectionState.Secure:
                    {
                        sprite = view.Panel.SecureConnectionSprite;
                        tooltipText = "Secure connection to server";

                        break;
                    }
                }

                view.Panel.ServerStatusImage.gameObject.SetActive(state != ConnectionState.None);

                view.Panel.ServerStatusImage.Sprite = sprite;
                view.Panel.ServerStatusImage.SetTooltip(tooltipText);
            }
        }

        /// <summary>
        /// The probe runs until its token is cancelled and queries the server only when _fullUrl
        /// differs from the address it last tested.
        /// </summary>
        private async Task CheckNetworkConnectivityAsync(CancellationToken token)
        {
            // Starting from an empty string makes the first pass query the current address, unless
            // that address is itself empty.
            var testUrl = string.Empty;
            do
            {
                if (testUrl != _fullUrl)
                {
                    testUrl = _fullUrl;

                    // The scheme alone decides Secure versus Unsecure; a failed server-info
                    // request downgrades either one to NotConnected.
                    var isSecure = testUrl.StartsWith("https://");

                    // Initial state until proven otherwise
                    var state = isSecure ? ConnectionState.Secure : ConnectionState.Unsecure;

                    var infoResult = await _portalHelper.GetServerInfo(testUrl);
                    // Checked right after the request so that a reply arriving after Continue or
                    // cancellation does not touch views that are already hidden.
                    token.ThrowIfCancellationRequested();

                    if (!infoResult.Succeeded)
                        state = ConnectionState.NotConnected;

                    UpdateNetworkConnectivity(state);
                }

                // Task.Delay with the token throws when cancellation comes during the wait, which
                // ends the loop at that point rather than at the while check.
                await Task.Delay(1000, token); // Add a delay so this doesn't run too frequently 
            } while (!token.IsCancellationRequested);
        }

        /// <summary>
        /// The defaults clear the message and use the normal status color; isError switches every
        /// view to the error color.
        /// </summary>
        private void SetStatusText(string message = "", bool isError = false)
        {
            foreach(var view in _activeViews)
            {
                view.Panel.Status.Text = message;
                view.Panel.Status.Color = isError ? view.Panel.StatusErrorColor : view.Panel.StatusDefaultColor;
            }
        }

        /// <summary>
        /// The probe only ever reports NotConnected, Unsecure or Secure; None is the state that
        /// hides the status icon.
        /// </summary>
        private enum ConnectionState
        {
            None,
            NotConnected,
            Unsecure,
            Secure
        }

        /// <summary>
        /// Names the field that a Tab press moves focus to, not the field the press came from.
        /// </summary>
        private enum Fields
        {
            Url,
            Api,
            Port
        }
    }
}
