using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ServerSelectController : DisposableCollectorBase
    {
        private readonly ProductVersionController _productVersionController;
        private readonly ProxySettingsController _proxySettingsController;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly SavedSettingsHelper _savedSettingsHelper;
        private readonly List<ServerSelectView> _activeViews = new();
        private readonly Subject<Unit> _continueStream = new();
        private readonly Subject<Unit> _proxyStream = new();
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PortalHelper _portalHelper;

        private string _fullUrl;
        private string _url;
        private string _api;
        private string _port;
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

        public void RegisterView(ServerSelectView view)
        {
            _activeViews.Add(view);

            view.Panel.ResetServerButton.Events.ControlPress.Subscribe(_ => OnResetServerButtonPressed())
                .AddTo(view);
            view.Panel.ContinueButton.Events.ControlPress.Subscribe(_ => OnContinueButtonPressed())
                .AddTo(view);
            view.Panel.ProxyButton.Events.ControlPress.Subscribe(_ => OnProxyButtonPressed())
                .AddTo(view);
            view.Panel.AdvancedFieldButton.Events.ControlPress.Subscribe(_ => OnAdvancedFieldButtonPressed())
                .AddTo(view);

            view.Panel.ServerUrlField.ValueChangeStream.Subscribe(_ => OnServerUrlValueChanged(view)).AddTo(view);
            view.Panel.ServerUrlField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Api)).AddTo(view);
            view.Panel.ServerUrlField.Events.FocusGained.Subscribe(_ => OnServerUrlFocusGained()).AddTo(view);
            view.Panel.ServerUrlField.Events.FocusLost.Subscribe(_ => OnServerUrlFocusLost()).AddTo(view);

            view.Panel.ServerApiField.ValueChangeStream.Subscribe(_ => OnServerApiValueChanged(view)).AddTo(view);
            view.Panel.ServerApiField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Port)).AddTo(view);
            view.Panel.ServerApiField.Events.FocusGained.Subscribe(_ => OnServerApiFocusGained()).AddTo(view);
            view.Panel.ServerApiField.Events.FocusLost.Subscribe(_ => OnServerApiFocusLost()).AddTo(view);

            view.Panel.ServerPortField.ValueChangeStream.Subscribe(_ => OnServerPortValueChanged(view)).AddTo(view);
            view.Panel.ServerPortField.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Url)).AddTo(view);
            view.Panel.ServerPortField.Events.FocusGained.Subscribe(_ => OnServerPortFocusGained()).AddTo(view);
            view.Panel.ServerPortField.Events.FocusLost.Subscribe(_ => OnServerPortFocusLost()).AddTo(view);
        }

        public void UnregisterView(ServerSelectView view)
        {
            _activeViews.Remove(view);
        }

        public async Task StartServerSelect(string serverUrl, string error, CancellationToken token)
        {
            var source = new CancellationTokenSource();
            var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(token, source.Token);

            Show();

            SetStatusText(error, true);

            if (!string.IsNullOrEmpty(serverUrl))
            {
                _fullUrl = serverUrl;
            }
            else
            {
#if UNITY_EDITOR
                _fullUrl = _sceneSettings.Server.InitialApiUrl;
                if (string.IsNullOrWhiteSpace(_fullUrl))
                {
                    _fullUrl = "https://app.portal.example";
                }
#else
                _fullUrl ??= string.Empty;
#endif
            }

            UpdateApiUrlFields();

            var checkConnectivityTask = CheckNetworkConnectivityAsync(linkedToken.Token);
            var continueTask = _continueStream.First().ToTask(token);
            var proxyTask = _proxyStream.First().ToTask(token);
            Task waitTask;

            if (_sceneSettings.Server.AutoConnect
                && !string.IsNullOrWhiteSpace(_sceneSettings.Server.InitialApiUrl))
            {
                waitTask = Task.CompletedTask;
            }
            else
            {
                waitTask = Task.WhenAny(continueTask, proxyTask);
            }

            await waitTask;

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Don't cancel the check task because it will end with a delay..
            if (proxyTask.IsCompleted)
            {
                Task proxyConfigure = _proxySettingsController.Configure();
                await proxyConfigure; // If user accepts proxy we wait for it to apply.
            }

            source.Cancel(); //..here

            UpdateApiUrlValue();
        }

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
            SetStatusText();

            foreach (var view in _activeViews)
            {
                view.Hide();
            }
        }

        private void UpdateView()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.ServerApiPanel.gameObject.SetActive(_usingAdvancedSettings);
                view.Panel.ServerPortPanel.gameObject.SetActive(_usingAdvancedSettings);

                view.Panel.AdvancedFieldButton.colors = _usingAdvancedSettings
                    ? view.Panel.SelectedColorBlock
                    : view.Panel.DefaultColorBlock;

                view.Panel.AdvancedFieldIcon.Color = _usingAdvancedSettings
                    ? view.Panel.SelectedIconColor
                    : view.Panel.DefaultIconColor;

                var optionPanelParent = _usingAdvancedSettings
                    ? view.Panel.OptionPosition2Panel.transform
                    : view.Panel.OptionPosition1Panel.transform;
                view.Panel.OptionPanel.transform.SetParent(optionPanelParent, false);
            }
        }

        private void OnServerUrlValueChanged(ServerSelectView sourceView)
        {
            if (!sourceView.Panel.ServerUrlField.IsModified)
            {
                return;
            }

            _url = sourceView.Panel.ServerUrlField.Text;

            UpdateApiUrlValue();

            // Update all other views.
            foreach (var view in _activeViews.Where(v => v != sourceView))
            {
                view.Panel.ServerUrlField.Text = _url;
            }
        }

        private void OnServerApiValueChanged(ServerSelectView sourceView)
        {
            if (!sourceView.Panel.ServerApiField.IsModified)
            {
                return;
            }

            _api = sourceView.Panel.ServerApiField.Text;

            UpdateApiUrlValue();

            // Update all other views.
            foreach (var view in _activeViews.Where(v => v != sourceView))
            {
                view.Panel.ServerApiField.Text = _api;
            }
        }

        private void OnServerPortValueChanged(ServerSelectView sourceView)
        {
            if (!sourceView.Panel.ServerPortField.IsModified)
            {
                return;
            }

            _port = sourceView.Panel.ServerPortField.Text;

            UpdateApiUrlValue();

            // Update all other views.
            foreach (var view in _activeViews.Where(v => v != sourceView))
            {
                view.Panel.ServerPortField.Text = _port;
            }
        }

        private void OnServerUrlFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.ServerUrlBorder.Color = view.Panel.FocusedBorderColor;
            }
        }

        private void OnServerUrlFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.ServerUrlBorder.Color = view.Panel.DefaultBorderColor;
            }
        }

        private void OnServerApiFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.ServerApiBorder.Color = view.Panel.FocusedBorderColor;
            }
        }

        private void OnServerApiFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.ServerApiBorder.Color = view.Panel.DefaultBorderColor;
            }
        }

        private void OnServerPortFocusGained()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.ServerPortBorder.Color = view.Panel.FocusedBorderColor;
            }
        }

        private void OnServerPortFocusLost()
        {
            foreach (var view in _activeViews)
            {
                view.Panel.ServerPortBorder.Color = view.Panel.DefaultBorderColor;
            }
        }

        private void OnKeyDown(IMgKeyDownArgs args, ServerSelectView view, Fields fieldName)
        {
            // If the event has been used perhaps by input field
            if (args.IsUsed)
            {
                return;
            }

            if (args.KeyCode == MgKeys.Tab)
            {
                // Mark the event as used to prevent TAB to move focus to a native element
                args.Use();

                switch (fieldName)
                {
                    case Fields.Api:
                        if (_usingAdvancedSettings)
                        {
                            view.Panel.ServerApiField.ActivateInputField();
                            view.Panel.ServerApiField.SelectionFocusPosition =
                                view.Panel.ServerApiField.Text.Length;
                        }
                        break;
                    case Fields.Port:
                        if (_usingAdvancedSettings)
                        {
                            view.Panel.ServerPortField.ActivateInputField();
                            view.Panel.ServerPortField.SelectionFocusPosition =
                                view.Panel.ServerPortField.Text.Length;
                        }
                        break;
                    case Fields.Url:
                        view.Panel.ServerUrlField.ActivateInputField();
                        view.Panel.ServerUrlField.SelectionFocusPosition =
                            view.Panel.ServerUrlField.Text.Length;
                        break;
                }
            }
        }

        private void OnResetServerButtonPressed()
        {
            _fullUrl = _sceneSettings.Server.InitialApiUrl;

            if (string.IsNullOrEmpty(_fullUrl))
            {
                _fullUrl = "https://app.portal.example/api/v1";
            }

            UpdateApiUrlFields();
        }

        private void OnContinueButtonPressed()
        {
            UpdateApiUrlValue();
            _continueStream.OnNext(Unit.Default);
        }

        private void OnProxyButtonPressed()
        {
            _proxyStream.OnNext(Unit.Default);
        }

        private void OnAdvancedFieldButtonPressed()
        {
            _usingAdvancedSettings = !_usingAdvancedSettings;
            UpdateView();
        }

        private void UpdateApiUrlFields()
        {
            if (!UrlUtil.TrySplitUrl(_fullUrl,
                out var protocol,
                out var serverUrl,
                out var serverPort,
                out var serverApi))
            {
                // Invalid url. So fall back to just displaying the raw url
                _url = _fullUrl;
                _api = string.Empty;
                _port = string.Empty;
            }
            else
            {
                if (_usingAdvancedSettings)
                {
                    // Hide the protocol if it's https
                    var protocolStr = protocol == "https://"
                        ? string.Empty
                        : protocol;

                    _url = protocolStr + serverUrl;
                }
                else
                {
                    // The host alone only where the basic rebuild gives the same url back
                    _url = protocol == "https://" && serverPort == null && serverApi == "api/v1"
                        ? serverUrl
                        : _fullUrl;
                }

                _api = serverApi ?? string.Empty;
                _port = serverPort > 0 ? serverPort.ToString() : string.Empty;
            }

            foreach (var view in _activeViews)
            {
                view.Panel.ServerUrlField.Text = _url;
                view.Panel.ServerApiField.Text = _api;
                view.Panel.ServerPortField.Text = _port;
            }
        }

        private void UpdateApiUrlValue()
        {
            string protocol;
            string serverUrl;
            int? serverPort;
            string serverApi;

            var url = _url.Trim();

            if (_usingAdvancedSettings)
            {
                // Validate what the user entered and determine which server api url to use
                UrlUtil.TrySplitUrl(
                    url,
                    out protocol,
                    out serverUrl,
                    out serverPort,
                    out serverApi);

                if (serverUrl == null)
                {
                    _url = url;
                    return;
                }

                if (protocol == null)
                {
                    protocol = "https://";
                }

                if (!serverPort.HasValue
                    && int.TryParse(_port, out var newPort))
                {
                    serverPort = newPort;
                }

                if (serverApi == null)
                {
                    serverApi = _api;
                }

                _fullUrl = UrlUtil.JoinSplitUrl(
                    protocol,
                    serverUrl,
                    serverPort,
                    serverApi);
            }
            else
            {
                // Validate what the user entered and determine which server api url to use
                if (UrlUtil.TrySplitUrl(
                    url,
                    out protocol,
                    out serverUrl,
                    out serverPort,
                    out serverApi))
                {
                    if (string.IsNullOrEmpty(protocol))
                    {
                        protocol = "https://";
                    }

                    if (string.IsNullOrEmpty(serverApi))
                    {
                        serverApi = "api/v1";
                    }

                    _fullUrl = UrlUtil.JoinSplitUrl(
                        protocol,
                        serverUrl,
                        serverPort,
                        serverApi);
                }
                else
                {
                    _fullUrl = url;
                }
            }
        }

        private void UpdateNetworkConnectivity(ConnectionState state)
        {
            foreach (var view in _activeViews)
            {
                string tooltip = string.Empty;
                Sprite sprite = null;

                switch (state)
                {
                    case ConnectionState.NotConnected:
                        sprite = view.Panel.NoConnectionSprite;
                        tooltip = "No connection to server";
                        break;
                    case ConnectionState.Unsecure:
                        sprite = view.Panel.UnsecureConnectionSprite;
                        tooltip = "Unsecure connection to server";
                        break;
                    case ConnectionState.Secure:
                        sprite = view.Panel.SecureConnectionSprite;
                        tooltip = "Secure connection to server";
                        break;
                }

                // Update the server status icon and color depending on the connection state
                view.Panel.ServerStatusImage.gameObject.SetActive(state != ConnectionState.None);
                view.Panel.ServerStatusImage.Sprite = sprite;
                view.Panel.ServerStatusImage.SetTooltip(tooltip);
            }
        }

        private async Task CheckNetworkConnectivityAsync(CancellationToken token)
        {
            // Keep track of the complete server url to test connectivity with
            var testUrl = string.Empty;

            do
            {
                // Only try and test connectivity if the url has changed
                if (testUrl != _fullUrl)
                {
                    testUrl = _fullUrl;
                    var isSecure = testUrl.StartsWith("https://");
                    var state = ConnectionState.Unsecure;

                    if (isSecure)
                    {
                        state = ConnectionState.Secure;
                    }

                    var connStatus = await _portalHelper.GetServerInfo(testUrl);
                    token.ThrowIfCancellationRequested();

                    if (!connStatus.Succeeded)
                    {
                        state = ConnectionState.NotConnected;
                    }

                    UpdateNetworkConnectivity(state);
                }

                await Task.Delay(1000, token);
            }
            while (!token.IsCancellationRequested);
        }

        private void SetStatusText(string message = "", bool isError = false)
        {
            foreach (var view in _activeViews)
            {
                view.Panel.Status.Text = message;
                view.Panel.Status.Color = isError
                    ? view.Panel.StatusErrorColor
                    : view.Panel.StatusDefaultColor;
            }
        }

        enum Fields
        {
            Url,
            Api,
            Port
        }

        enum ConnectionState
        {
            None,
            NotConnected,
            Unsecure,
            Secure
        }
    }
}
