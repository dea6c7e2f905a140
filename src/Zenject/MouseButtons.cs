/*
 * Mouse button identifiers; None is first, so it is the default.
 */
namespace Zenject
{
    public enum MouseButtons
    {
        None,
        Left,
        Right,
        Middle
    }
}
