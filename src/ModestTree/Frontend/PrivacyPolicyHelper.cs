/*
 * Opens the privacy policy popup for a given text asset and lets the caller await its dismissal.
 * The factory makes a fresh popup per call, which is sized, configured, filled and shown before
 * the method waits on the popup's closed stream.
 */
using System;
using System.Threading.Tasks;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;
using ModestTree;
using UnityEngine;
using UniRx;

namespace ModestTree.Frontend
{
    public class PrivacyPolicyHelper
    {
        readonly PrivacyPolicyPopup.Factory _privacyPolicyPopupFactory;
        
        public PrivacyPolicyHelper(PrivacyPolicyPopup.Factory privacyPolicyPopupFactory)
        {
            _privacyPolicyPopupFactory = privacyPolicyPopupFactory;
        }

        public async Task ShowPrivacyPolicy(TextAsset textAsset)
        {
            var privacyPopup = _privacyPolicyPopupFactory.Create();
            privacyPopup.SetTitle("Privacy Policy");
            privacyPopup.WindowWidth = 1200;
            privacyPopup.WindowHeight = 800;
            privacyPopup.CloseOnBlockedClick = false;
            privacyPopup.ShowLoadingPanel = false;
            // Comes after the width is set, because SetText wraps lines against WindowWidth.
            privacyPopup.SetText(textAsset);
            privacyPopup.Show();

            await privacyPopup.ClosedStream;
        }
    }
}
