using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The camera's movement keys read from the engine's input: W/A/S/D or the arrows move and
    /// strafe, E and Q move up and down, Shift speeds up; the right mouse button and the mouse
    /// axes steer.
    /// </summary>
    public class KeyInputProviderUnity : IKeyInputProvider
    {
        public bool StrafingLeft => Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow);
        public bool StrafingRight => Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow);
        public bool MovingForward => Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
        public bool MovingBack => Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
        public bool MovingUp => Input.GetKey(KeyCode.E);
        public bool MovingDown => Input.GetKey(KeyCode.Q);
        public bool MultiplySpeed => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        public bool RightMouseDown => Input.GetMouseButton(1);

        public Vector2 GetMouseDelta()
        {
            return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
        }

        public Vector2 GetMouseScrollDelta()
        {
            return Input.mouseScrollDelta;
        }
    }
}
