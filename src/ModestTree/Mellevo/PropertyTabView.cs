/*
 * Builds the properties tab UI from an injected factory and shows or hides a status message over
 * its content.
 */
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using Zenject;
using System;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;
using ModestTree;

namespace ModestTree.Mellevo
{
    // This is basically the main part of the Properties panel
    public class PropertyTabView : WindowBase
    {
        IUiFactory _uiFactory;

        public override RectTransform MainPanel
        {
            get
            {
                return RootPanel.RectTransform;
            }
        }

        [UiTagRoot]
        public MgScrollPanel RootPanel { get; private set; }

        [UiTag("Content")]
        public MgUiControl ContentPanel { get; private set; }

        [UiTag("PropertiesBackgroundText")]
        public MgText _statusText { get; private set; }

        public override string Id
        {
            get { return "Properties"; }
        }

        public override string Title
        {
            get { return "$|TAB_PROPERTIES|"; }
        }

        public override int Limit
        {
            get { return 1; }
        }

        [Inject]
        public void Initialize(IUiFactory uiFactory)
        {
            _uiFactory = uiFactory;

            // RootPanel, ContentPanel and _statusText are used only after PopulateView has
            // received this view, and the rest of the class relies on them being set by then.
            _uiFactory.Create().PopulateView(this);

            RootPanel.IsFocusable = true;

            // Stretched to its parent's rect; MainPanel returns this same RectTransform.
            RootPanel.RectTransform.FillToParent();
            RootPanel.gameObject.AddComponent<MgMask>();
        }

        public void ShowStatusText(string text)
        {
            _statusText.gameObject.SetActive(true);
            _statusText.text = text;
        }

        public void HideStatusText()
        {
            _statusText.gameObject.SetActive(false);
        }

        public override void Dispose()
        {
            // The UI root is destroyed before base disposal; in Unity, Destroy takes effect at the
            // end of the current frame.
            UnityEngine.Object.Destroy(RootPanel.gameObject);
            base.Dispose();
        }
    }
}
