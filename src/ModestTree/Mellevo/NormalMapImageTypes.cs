/*
 * Lists the encodings a normal map image may use.
 */
namespace ModestTree.Mellevo
{
    public enum NormalMapImageTypes
    {
        Standard,
        DirectX,
        GrayScale
    }
}
