/*
 * Carries drawing settings in which each value is optional. An unset value reads as a shared
 * default, so a new instance means free-hand drawing with rotation, the default colour and
 * thickness, and no shape points.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public partial class TextureDrawOptions
    {
        private Color? _color;
        private float? _lineThickness;
        private bool? _freeMode;
        private bool? _rotateShape;
        private Vector2[] _pointData;
        
        public Color Color
        {
            // Assigning any value, even one equal to the default, sets an override that this class
            // provides no way to clear.
            get => _color ?? Defaults.DefaultColor;
            set => _color = value;
        }

        public float LineThickness
        {
            get => _lineThickness ?? Defaults.DefaultLineThickness;
            set => _lineThickness = value;
        }

        public bool FreeMode
        {
            get => _freeMode ?? Defaults.FreeMode;
            set => _freeMode = value;
        }

        public bool RotateShape
        {
            get => _rotateShape ?? Defaults.RotateShape;
            set => _rotateShape = value;
        }

        public Vector2[] Points
        {
            // Setting Points to null falls back to the default, which is also null, and shape mode
            // then has no template.
            get => _pointData ?? Defaults.Points;
            set => _pointData = value;
        }

        private static class Defaults
        {
            /// <summary>
            /// The Color32 value is converted implicitly to a float Color.
            /// </summary>
            public static Color DefaultColor = new Color32(20, 157, 198, 255);
            public static float DefaultLineThickness = 0.0125f;
            public static bool FreeMode = true;
            public static bool RotateShape = true;
            public static Vector2[] Points = null;
        }
    }
}
