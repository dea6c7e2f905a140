/*
 * Lists the categories of information that a model can carry.
 */
namespace ModestTree.Mellevo
{
    public enum ModelInfoTypes
    {
        Transform,
        Mesh,
        Material,
        Texture,
        Animation
    }
}
