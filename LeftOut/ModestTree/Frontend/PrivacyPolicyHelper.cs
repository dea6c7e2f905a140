/*
 * Shows the privacy policy text in a fixed-size popup and lets the caller await its closing. The
 * injected popup factory builds a fresh popup for each call. The popup is given a title, a size of
 * 1200 by 800, outside clicks that do not close it, and its text list made visible instead of the
 * loading panel. It is then filled from the text asset and shown, and the returned task completes
 * once the popup's closed stream yields.
 */
using ModestTree.Util;
using System;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
namespace ModestTree.Frontend
{
    public class PrivacyPolicyHelper
    {
        private readonly AsyncProcessor _asyncProcessor;
        private readonly PrivacyPolicyPopup.Factory _privacyPolicyPopupFactory;

        public PrivacyPolicyHelper(AsyncProcessor asyncProcessor, PrivacyPolicyPopup.Factory privacyPolicyPopupFactory)
        {
            _asyncProcessor = asyncProcessor;
            _privacyPolicyPopupFactory = privacyPolicyPopupFactory;
        }

        public async Task ShowPrivacyPolicy(TextAsset textAsset)
        {
            var privacyPolicyPopup = _privacyPolicyPopupFactory.Create();
            privacyPolicyPopup.SetTitle("Privacy Policy");
            privacyPolicyPopup.WindowWidth = 1200;
            privacyPolicyPopup.WindowHeight = 800;
            privacyPolicyPopup.CloseOnBlockedClick = false;
            privacyPolicyPopup.ShowLoadingPanel = false;
            // The size must be set before SetText, because SetText wraps lines to WindowWidth
            // minus 40 (1160 here).
            privacyPolicyPopup.SetText(textAsset);
            privacyPolicyPopup.Show();

            // The popup is closed by its top close button or by the button row appended after the
            // text, both with a left click.
            await privacyPolicyPopup.ClosedStream;
        }


    }
}
