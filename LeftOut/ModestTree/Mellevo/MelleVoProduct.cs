/*
 * Enumerates product kinds; Undefined comes first, so it is the default value.
 */
namespace ModestTree.Mellevo
{
    public enum MelleVoProduct
    {
        Undefined,
        Designer,
        TalsalioEditor,
        TalsalioPlayer,
        XplorerEditor,
        XplorerPlayer,
    }
}
