/*
 * Collects the controls of the frontend settings screen. They fall into groups: download folder,
 * server connection, proxy, account deletion, app version and logs, and documentation links. Only
 * fields are declared here, and no handlers are attached.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class EditorFrontendSettingsView : UiView
    {
        public MgControl Root;
        public MgButton PreviousScreenButton;
        public MgText ProjectDownloadFolderText;
        public MgButton ProjectDownloadSelectFolderButton;
        public MgInputField ServerNameInputField;
        public MgInputField ServerUrlInputField;
        public MgButton ConnectServerButton;
        public MgButton ResetServerButton;

        /// <summary>
        /// Domain, port, username and password are each a separate free-text input; nothing here
        /// parses the port as a number.
        /// </summary>
        public MgButton VerifyProxyButton;
        public MgButton ResetProxyButton;
        public MgInputField ProxyDomainInputField;
        public MgInputField ProxyPortInputField;
        public MgInputField ProxyUsernameInputField;
        public MgInputField ProxyPasswordInputField;

        public MgButton DeleteAccountButton;

        public MgControl AppVersionPanel;
        public MgText AppVersionText;
        public MgButton DownloadLogsButton;
        public MgButton SendLogsButton;

        public MgButton DocumentationButton;
        public MgButton ModestTreeWebsiteButton;
    }
}
