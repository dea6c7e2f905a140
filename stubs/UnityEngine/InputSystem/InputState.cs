// Stand-in of the engine input system's InputState.Change: sets a control's current value at once,
// as a device would report it.
namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState
    {
        public static void Change<TValue>(InputControl<TValue> control, TValue value) where TValue : struct
        {
            control.Value = value;
        }
    }
}
