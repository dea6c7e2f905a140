/*
 * Lists the roles a texture can play on a model.
 */
namespace ModestTree.Mellevo
{
    public enum ModelTextureTypes
    {
        AlbedoMap,
        SpecularMap,
        ReflectionMap,
        EmissionMap,
        HeightMap,
        BumpMap,
        Unknown
    }
}
