/*
 * Perspective or orthographic; IMtCamera exposes it as a settable property.
 */
namespace ModestTree.Util
{
    public enum ProjectionType
    {
        Perspective,
        Orthographic
    }
}
