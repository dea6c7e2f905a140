/*
 * Bit flags for user features; All combines only the two cloud features.
 */
namespace ModestTree.Mellevo
{
    public enum UserAllowedFeatures
    {
        None = 0,
        EditorCloud = 1 << 0,
        ExplorerCloud = 1 << 1,
        EvaluationOnly = 1 << 2,
        Beta = 1 << 3,
        All = EditorCloud | ExplorerCloud,
    }
}
