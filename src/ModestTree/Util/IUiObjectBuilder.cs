using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// Builds one control type from its parsed info, then finishes it in two separate passes run
    /// after BuildObject.
    /// </summary>
    public interface IUiObjectBuilder
    {
        /// <summary>
        /// Property keys this builder accepts for its control, typically drawn from
        /// UiControlPropertyNames.
        /// </summary>
        ReadOnlyHashSet<string> ValidProperties
        {
            get;
        }

		// Builds the exact control for this info
		// ex. For a UnityEngine.ui.Button returns a Button
		// then sets up the graphic etc.
        object BuildObject(
            UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry);

		// This first pass is done to be able to hook up all required references
		// for example, ContentPanel for a ScrollView, any Graphic requried etc.
        void FinalizeObjectPropertiesFirstPass(UiObjectInfo info);

		// This pass is done to sets certain other properties on top of the previous pass
		// that don't strictly require certain things to be hooked up, for example,
		// anchoring, transform, rect size.  Things that can be done without other references
        void FinalizeObjectPropertiesSecondPass(UiObjectInfo info);
    }
}
