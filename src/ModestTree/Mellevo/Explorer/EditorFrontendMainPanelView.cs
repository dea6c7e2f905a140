/*
 * Pairs the editor frontend's root control with one area per screen, from header and login through
 * settings and toasts.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class EditorFrontendMainPanelView : UiView
    {
        public MgControl Root;

        /// <summary>
        /// These are Unity RectTransform fields rather than Mg controls.
        /// </summary>
        public RectTransform TopHeaderPanel;
        public RectTransform ProjectsPanel;
        public RectTransform LoginPanel;
        public RectTransform RegisterPanel;
        public RectTransform PasswordResetPanel;
        public RectTransform ServerSelectPanel;
        public RectTransform ProxySettingsPanel;
        public RectTransform SettingsPanel;
        public RectTransform ToastPanel;
    }
}
