/*
 * Declares six empty Zenject signal types for gizmo actions: rotate, translate, scale, pivot,
 * local and focus. None carries data, so a listener tells them apart only by signal type.
 */
using Zenject;

namespace ModestTree.Mellevo
{
    public static class EditorCommonCommands
    {
        public static class Gizmos
        {
            public class Rotate : Signal<Rotate>
            {
            }

            public class Translate : Signal<Translate>
            {
            }

            public class Scale : Signal<Scale>
            {
            }

            public class Pivot : Signal<Pivot>
            {
            }

            public class Local : Signal<Local>
            {
            }

            public class Focus : Signal<Focus>
            {
            }
        }
    }
}
