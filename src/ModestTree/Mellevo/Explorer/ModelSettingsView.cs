/*
 * Holds the list of model rows and a render pipeline asset dropdown, whose UiTag,
 * RenderAssetDropdown, differs from its field name.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ModelSettingsView : UiView
    {
        public MgList ModelsList;

        [UiTag("RenderAssetDropdown")]
        public MgDropdown RenderPipelineAssetDropdown;
    }
}
