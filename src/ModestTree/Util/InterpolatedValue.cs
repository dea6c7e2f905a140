/*
 * Easing curve families, easing direction, and looping modes; LoopType defaults to None.
 */
namespace ModestTree.Util
{
    public enum InterpolationFunctions
    {
        Linear,
        Expo,
        Circ,
        Quad,
        Sine,
        Cubic,
        Quart,
        Quint,
        Elastic,
        Bounce,
        Back
    }

    public enum InterpolationTypes
    {
        EaseOut,
        EaseIn,
        EaseInOut
    }

    public enum LoopType
    {
        None,
        Loop,
        PingPong
    }
}
