/*
 * Builds an MgTab control from a template. It gives the tab a content panel, a toggle panel and a
 * factory that creates tab toggles from a separate UI layout. After the layout's objects exist,
 * the second finalize pass adds one tab per page listed in the layout.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    // $Id="aipzhwht"
    public class UiTabBuilder : UiControlBuilderBase<MgTab>
    {
        private readonly UiBuilder _uiBuilder;

        [Inject]
        public UiTabBuilder(DiContainer container, UiBuilder uiBuilder)
        {
            _uiBuilder = uiBuilder;
        }

        public static class PropertyNames
        {
            public const string TabContentPanel = "TabContentPanel";
            public const string TabTogglePanel = "TabTogglePanel";
            public const string TabToggleTemplate = "TabToggleTemplate";
            public const string TabPage = "TabPageTemplates";
        }

        protected override void GetValidProperties(
            HashSet<string> properties)
        {
            base.GetValidProperties(properties);
            properties.Add(PropertyNames.TabContentPanel);
            properties.Add(PropertyNames.TabTogglePanel);
            properties.Add(PropertyNames.TabToggleTemplate);
            properties.Add(PropertyNames.TabPage);
        }

        protected override MgTab CreateControl(
            UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            // TabToggleTemplate holds a layout key, parsed with the current root's FileId as the
            // fallback file; the factory builds toggles from that layout through the injected
            // UiBuilder.
            var toggleTemplateUiKey = UiKeyPair.ParseWithFallback(
                info.GetProperty<string>(PropertyNames.TabToggleTemplate), rootKeyPair.FileId);
            var toggleFactory = new UiFactoryExternal(toggleTemplateUiKey.ToString(), _uiBuilder);

            // The three arguments are passed to the template in this order: content panel, toggle
            // panel, toggle factory.
            return CreateControlFromTemplate(
                InjectUtil.CreateArgListExplicit(
                    info.GetProperty<MgMonoControl>(PropertyNames.TabContentPanel)
                    , info.GetProperty<MgMonoControl>(PropertyNames.TabTogglePanel)
                    , toggleFactory));
        }

        public override void FinalizeObjectPropertiesSecondPass(UiObjectInfo info)
        {
            base.FinalizeObjectPropertiesSecondPass(info);
            var tab = info.Value as MgTab;
            // The property string for TabPage is TabPageTemplates; when it is absent no tabs are
            // added, and each page's object name is used as its tab name.
            var tabPages = info.TryGetProperties<RectTransform>(PropertyNames.TabPage);

            if (tabPages != null)
            {
                foreach (var content in tabPages)
                {
                    tab.AddTab(content.name, content.gameObject);
                }
            }
        }
    }
}
