/*
 * Declares three product values; None is first, so it is the enum's zero default.
 */
namespace ModestTree.Mellevo
{
    public enum MtProducts
    {
        None,
        Explorer,
        Compiler
    }
}
