/*
 * Layout and camera enums. Aliases such as Middle = Center share one underlying value, so they
 * compare equal. Later members keep counting from that shared value.
 */
namespace ModestTree
{
    public enum HorzEdge
    {
        Left,
        Center,
        CenterInverse,
        Right
    }

    public enum VertEdge
    {
        Bottom,
        Center,
        /// <summary>
        /// Middle equals Center (1), so CenterInverse is still 2 and Top is 3.
        /// </summary>
        Middle = Center,
        CenterInverse,
        Top
    }

    public enum HorzAnchor
    {
        Left,
        Center,
        Middle = Center,
        Right,
        Stretch,
        Proportional
    }

    public enum VertAnchor
    {
        Bottom,
        Center,
        Middle = Center,
        Top,
        Stretch,
        Proportional
    }

    /// <summary>
    /// None is last, so default(MtCameraTypes) is FreeLook, not None.
    /// </summary>
    public enum MtCameraTypes
    {
        FreeLook,
        FreeFlight,
        Orbit,
        FreeFlightAndOrbit,
        None,
    }
}
