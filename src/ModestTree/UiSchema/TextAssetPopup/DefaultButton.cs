/*
 * TextAssetPopup@DefaultButton key, distinct from the other DefaultButton keys despite a shared
 * GlobalId.
 */
namespace ModestTree.UiSchema.TextAssetPopup
{
    public static class DefaultButton
    {
        public const string GlobalId = "DefaultButton";
        public const string UiKey = "TextAssetPopup@DefaultButton";
    }
}
