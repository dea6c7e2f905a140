/*
 * Collects proxy settings (domain, port, username and password) through one or more registered
 * views and keeps every view showing the same values. StartProxySettings loads the stored
 * workspace values into the controller's fields and shows the views. It then waits for the first
 * Continue press that passes validation. After that it writes the values back to the workspace,
 * hands them to the web service proxy and hides the views. Edits in any view update the shared
 * fields and are copied to the other views, and focus colors, Tab moves and the show-password
 * toggle are applied to all of them; views registered after Show runs are not shown or filled in
 * by it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
	public class ProxySettingsController : DisposableCollectorBase
	{
		private readonly ProductSceneSettings _sceneSettings;
		private readonly JsonWebServiceProxy _jsonWebServiceProxy;
		/// <summary>
		/// Every registered view; each UI update loops over this list so all views stay in step.
		/// </summary>
		private readonly List<ProxySettingsView> _activeViews = new List<ProxySettingsView>();
		/// <summary>
		/// Signals a Continue press that passed validation; StartProxySettings waits on its first
		/// signal.
		/// </summary>
		private readonly Subject _continueStream = new Subject();
		/// <summary>
		/// Working copies of the four settings, shared by all views; they stay strings until
		/// StartProxySettings parses the port when applying them.
		/// </summary>
		private string _proxyDomain;
		private string _proxyPort;
		private string _proxyUsername;
		private string _proxyPassword;
		/// <summary>
		/// Show-password state shared by all views.
		/// </summary>
		private bool _showPassword;

		public ProxySettingsController(
			ProductSceneSettings sceneSettings,
			JsonWebServiceProxy jsonWebServiceProxy)
		{
			_sceneSettings = sceneSettings;
			_jsonWebServiceProxy = jsonWebServiceProxy;
		}

		public void RegisterView(ProxySettingsView view)
		{
			// The subscriptions below are added to the view with AddTo, tying their lifetime to
			// the view rather than to this controller.
			_activeViews.Add(view);

			// general button setup
			view.Panel.ShowPasswordButton.Events.ControlPress.Subscribe(OnShowPasswordButtonPressed).AddTo(view);
			view.Panel.ResetServerButton.Events.ControlPress.Subscribe(OnResetServerButtonPressed).AddTo(view);
			view.Panel.ContinueButton.Events.ControlPress.Subscribe(OnContinueButtonPressed).AddTo(view);

			// setup events for the domain input field
			view.Panel.ProxyDomain.ValueChangeStream.Subscribe(_ => OnDomainValueChanged(view)).AddTo(view);
			// Tab moves through the fields in a cycle: domain to port, port to username, username
			// to password, and password back to domain.
			view.Panel.ProxyDomain.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Port)).AddTo(view);
			view.Panel.ProxyDomain.Events.FocusGained.Subscribe(OnDomainFocusGained).AddTo(view);
			view.Panel.ProxyDomain.Events.FocusLost.Subscribe(OnDomainFocusLost).AddTo(view);

			// setup events for the port input field
			view.Panel.ProxyPort.ValueChangeStream.Subscribe(_ => OnPortValueChanged(view)).AddTo(view);
			view.Panel.ProxyPort.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Username)).AddTo(view);
			view.Panel.ProxyPort.Events.FocusGained.Subscribe(OnPortFocusGained).AddTo(view);
			view.Panel.ProxyPort.Events.FocusLost.Subscribe(OnPortFocusLost).AddTo(view);

			// setup events for the username input field
			view.Panel.ProxyUsername.ValueChangeStream.Subscribe(_ => OnUsernameValueChanged(view)).AddTo(view);
			view.Panel.ProxyUsername.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Password)).AddTo(view);
			view.Panel.ProxyUsername.Events.FocusGained.Subscribe(OnUsernameFocusGained).AddTo(view);
			view.Panel.ProxyUsername.Events.FocusLost.Subscribe(OnUsernameFocusLost).AddTo(view);

			// setup events for the password input field
			view.Panel.ProxyPassword.ValueChangeStream.Subscribe(_ => OnPasswordValueChanged(view)).AddTo(view);
			view.Panel.ProxyPassword.Events.KeyDown.Subscribe(args => OnKeyDown(args, view, Fields.Domain)).AddTo(view);
			view.Panel.ProxyPassword.Events.FocusGained.Subscribe(OnPasswordFocusGained).AddTo(view);
			view.Panel.ProxyPassword.Events.FocusLost.Subscribe(OnPasswordFocusLost).AddTo(view);
		}

		public void UnregisterView(ProxySettingsView view)
		{
			// Only stops the controller from updating this view; the view's subscriptions remain
			// tied to the view.
			_activeViews.Remove(view);
		}

		public async Task StartProxySettings(CancellationToken token)
		{
			// Missing stored values become empty strings, so an unset proxy reaches
			// OnContinueButtonPressed as the all-empty, no-proxy case.
			_proxyDomain = Directories.GetWorkspace(Domain.Email).ProxyDomain.GetValue()?.ToString() ?? string.Empty;
			_proxyPort = Directories.GetWorkspace(Domain.Email).ProxyPort.GetValue()?.ToString() ?? string.Empty;
			_proxyUsername = Directories.GetWorkspace(Domain.Email).ProxyUsername.GetValue()?.ToString() ?? string.Empty;
			_proxyPassword = Directories.GetWorkspace(Domain.Email).ProxyPassword.GetValue()?.ToString() ?? string.Empty;

			// Show fills the views from the fields just loaded; execution then stays here until
			// OnContinueButtonPressed accepts the input.
			Show();
			await _continueStream.FirstAsync();

			// store the proxy values
			Directories.GetWorkspace(Domain.Email).ProxyDomain.SetValue(_proxyDomain);
			Directories.GetWorkspace(Domain.Email).ProxyPort.SetValue(_proxyPort);
			Directories.GetWorkspace(Domain.Email).ProxyUsername.SetValue(_proxyUsername);
			Directories.GetWorkspace(Domain.Email).ProxyPassword.SetValue(_proxyPassword);

			// set proxy values in the service for the rest of the session
			_jsonWebServiceProxy.ProxyDomain = _proxyDomain;
			// The port is set only if it parses as ushort; otherwise it is null. For example
			// "8080" becomes 8080, and the empty no-proxy port becomes null.
			_jsonWebServiceProxy.ProxyPort = ushort.TryParse(_proxyPort, out ushort proxyPort) ? proxyPort : (int?)null;
			_jsonWebServiceProxy.ProxyUsername = _proxyUsername;
			_jsonWebServiceProxy.ProxyPassword = _proxyPassword;

			Hide();
		}

		private void Show()
		{
			// Called with no arguments, this clears any error left from an earlier run and
			// restores the default status color.
			SetStatusText();

			foreach (var view in _activeViews)
			{
				view.Show();
				view.Panel.ProxyDomain.Text = _proxyDomain;
				view.Panel.ProxyPort.Text = _proxyPort;
				view.Panel.ProxyUsername.Text = _proxyUsername;
				view.Panel.ProxyPassword.Text = _proxyPassword;
			}
		}

		private void Hide()
		{
			foreach(var view in _activeViews)
			{
				view.Hide();
			}
		}

		private void OnResetServerButtonPressed()
		{
			// Clears the shared values and every view; nothing is stored until Continue is
			// accepted.
			_proxyDomain = string.Empty;
			_proxyPort = string.Empty;
			_proxyUsername = string.Empty;
			_proxyPassword = string.Empty;
			foreach (var view in _activeViews)
			{
				view.Panel.ProxyDomain.Text = _proxyDomain;
				view.Panel.ProxyPort.Text = _proxyPort;
				view.Panel.ProxyUsername.Text = _proxyUsername;
				view.Panel.ProxyPassword.Text = _proxyPassword;
			}
		}

		private void OnContinueButtonPressed()
		{
			// Only two states are accepted: all four fields empty, meaning no proxy, or all four
			// filled with a port that parses as an unsigned 16-bit number. For example, port
			// "8080" passes, "70000" or "abc" shows the port error, and a filled domain with an
			// empty port shows the fill-all error.
			if(string.IsNullOrEmpty(_proxyDomain) && string.IsNullOrEmpty(_proxyPort) && string.IsNullOrEmpty(_proxyUsername) && string.IsNullOrEmpty(_proxyPassword))
			{
				_continueStream.OnNext();
			}
			else if(!string.IsNullOrEmpty(_proxyDomain) && !string.IsNullOrEmpty(_proxyPort) && !string.IsNullOrEmpty(_proxyUsername) && !string.IsNullOrEmpty(_proxyPassword))
			{
				if(ushort.TryParse(_proxyPort, out ushort proxyPort))
				{
					_continueStream.OnNext();
				}
				else
				{
					SetStatusText("Port Field Error. Port field must be a number between 0 and 65535.", true);
				}
			}
			else
			{
				SetStatusText("Proxy Settings Error. Please fill in all fields or leave them all empty.", true);
			}
		}

		private void OnShowPasswordButtonPressed()
		{
			// The flag is flipped once per press and applied to every view, so all views show or
			// hide the password together; the show icon is visible while the text is hidden and
			// the hide icon while it is shown.
			_showPassword = !_showPassword;
			foreach(var view in _activeViews)
			{
				view.Panel.ProxyPassword.OverridePasswordTextAsVisible = _showPassword;
				view.Panel.PasswordShowIcon.gameObject.SetActive(!_showPassword);
				view.Panel.PasswordHideIcon.gameObject.SetActive(_showPassword);
			}
		}

		private void OnDomainValueChanged(ProxySettingsView sourceView)
		{
			// Only changes the source field reports as modified are taken; others return without
			// touching the shared value.
			if(!sourceView.Panel.ProxyDomain.IsModified)
			{
				return;
			}

			// The source view's text becomes the shared value and is copied into the other views;
			// the source is skipped because it already holds that text.
			_proxyDomain = sourceView.Panel.ProxyDomain.Text;
			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ProxyDomain.Text = _proxyDomain;
				}
			}
		}

		private void OnPortValueChanged(ProxySettingsView sourceView)
		{
			if(!sourceView.Panel.ProxyPort.IsModified)
			{
				return;
			}

			// Same pattern as the domain handler: take the source text, then copy it into the
			// other views.
			_proxyPort = sourceView.Panel.ProxyPort.Text;
			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ProxyPort.Text = _proxyPort;
				}
			}
		}

		private void OnUsernameValueChanged(ProxySettingsView sourceView)
		{
			if(!sourceView.Panel.ProxyUsername.IsModified)
			{
				return;
			}

			// Same pattern for the username.
			_proxyUsername = sourceView.Panel.ProxyUsername.Text;
			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ProxyUsername.Text = _proxyUsername;
				}
			}
		}

		private void OnPasswordValueChanged(ProxySettingsView sourceView)
		{
			if(!sourceView.Panel.ProxyPassword.IsModified)
			{
				return;
			}

			// Same pattern for the password.
			_proxyPassword = sourceView.Panel.ProxyPassword.Text;
			foreach (var view in _activeViews)
			{
				if (view != sourceView)
				{
					view.Panel.ProxyPassword.Text = _proxyPassword;
				}
			}
		}

		private void OnDomainFocusGained()
		{
			// The focus colors go to the domain field of every view, not only the focused one, so
			// the views look alike.
			foreach (var view in _activeViews)
			{
				view.Panel.DomainBorder.Color = view.Panel.FocusedBorderColor;
				view.Panel.DomainBg.Color = view.Panel.FocusedBgColor;
			}
		}

		private void OnDomainFocusLost()
		{
			// Restores the default colors in every view.
			foreach (var view in _activeViews)
			{
				view.Panel.DomainBorder.Color = view.Panel.DefaultBorderColor;
				view.Panel.DomainBg.Color = view.Panel.DefaultBgColor;
			}
		}

		private void OnPortFocusGained()
		{
			foreach (var view in _activeViews)
			{
				view.Panel.PortBorder.Color = view.Panel.FocusedBorderColor;
				view.Panel.PortBg.Color = view.Panel.FocusedBgColor;
			}
		}

		private void OnPortFocusLost()
		{
			foreach (var view in _activeViews)
			{
				view.Panel.PortBorder.Color = view.Panel.DefaultBorderColor;
				view.Panel.PortBg.Color = view.Panel.DefaultBgColor;
			}
		}

		private void OnUsernameFocusGained()
		{
			foreach (var view in _activeViews)
			{
				view.Panel.UsernameBorder.Color = view.Panel.FocusedBorderColor;
				view.Panel.UsernameBg.Color = view.Panel.FocusedBgColor;
			}
		}

		private void OnUsernameFocusLost()
		{
			foreach (var view in _activeViews)
			{
				view.Panel.UsernameBorder.Color = view.Panel.DefaultBorderColor;
				view.Panel.UsernameBg.Color = view.Panel.DefaultBgColor;
			}
		}

		private void OnPasswordFocusGained()
		{
			foreach (var view in _activeViews)
			{
				view.Panel.PasswordBorder.Color = view.Panel.FocusedBorderColor;
				view.Panel.PasswordBg.Color = view.Panel.FocusedBgColor;
			}
		}

		private void OnPasswordFocusLost()
		{
			foreach (var view in _activeViews)
			{
				view.Panel.PasswordBorder.Color = view.Panel.DefaultBorderColor;
				view.Panel.PasswordBg.Color = view.Panel.DefaultBgColor;
			}
		}

		private void OnKeyDown(Mgui.IMgKeyDownArgs args, ProxySettingsView view, Fields fieldName)
		{
			// A key already used by another handler is ignored, so one Tab press moves focus only
			// once.
			if (args.IsUsed)
			{
				return;
			}

			if (args.KeyCode == Mgui.MgKeys.Tab)
			{
				// The Tab is marked used before focus moves, so later handlers that check IsUsed
				// skip it.
				args.Use();
				// fieldName names the field to move to, not the one the key was pressed in; the
				// caret is placed at the end of that field's text.
				switch (fieldName)
				{
					case Fields.Domain:
					{
						view.Panel.ProxyDomain.ActivateInputField();
						view.Panel.ProxyDomain.SelectionFocusPosition = view.Panel.ProxyDomain.Text.Length;
						break;
					}
					case Fields.Port:
					{
						view.Panel.ProxyPort.ActivateInputField();
						view.Panel.ProxyPort.SelectionFocusPosition = view.Panel.ProxyPort.Text.Length;
						break;
					}
					case Fields.Username:
					{
						view.Panel.ProxyUsername.ActivateInputField();
						view.Panel.ProxyUsername.SelectionFocusPosition = view.Panel.ProxyUsername.Text.Length;
						break;
					}
					case Fields.Password:
					{
						view.Panel.ProxyPassword.ActivateInputField();
						view.Panel.ProxyPassword.SelectionFocusPosition = view.Panel.ProxyPassword.Text.Length;
						break;
					}
					default:
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// The defaults give an empty status in the default color.
		/// </summary>
		private void SetStatusText(string message = "", bool isError = false)
		{
			foreach (var view in _activeViews)
			{
				view.Panel.Status.Text = message;
				view.Panel.Status.Color = isError ? view.Panel.StatusErrorColor : view.Panel.StatusDefaultColor;
			}
		}

		/// <summary>
		/// Tab targets passed to OnKeyDown.
		/// </summary>
		private enum Fields
		{
			Domain,
			Port,
			Username,
			Password,
		}
	}
}
