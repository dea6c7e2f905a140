/*
 * Static colour palette for gizmo drawing, with red, green and blue for the X, Y and Z axes. The
 * colours are static readonly rather than const because Color is a struct, which C# does not allow
 * as a constant. Components run from 0 to 1.
 */
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class GizmoSettings
    {
        public static readonly Color XAxisColor = Color.red;
        public static readonly Color YAxisColor = Color.green;
        public static readonly Color ZAxisColor = Color.blue;
        public static readonly Color SunColor = new Color(1.0f, 0.75f, 0.0f);
        public static readonly Color OtherColor = new Color(0.0f, 0.5f, 1.0f);
        public static readonly Color ActiveColor = Color.yellow;
        public static readonly Color PivotPointColor = new Color(1.0f, 0.5f, 0.0f);
        public static readonly Color ColliderColor = Color.yellow;
        public static readonly Color LightColor = Color.magenta;
        public static readonly Color CameraColor = Color.white;
    }
}
