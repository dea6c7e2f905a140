/*
 * A RawImage component that also serves the Mg element interfaces. Uv0 and Uv1 read and write the
 * min and max corners of the image's uvRect, so callers can move one corner of the sampled texture
 * region at a time. Texture, Color and Canvas pass straight to the RawImage and Graphic members.
 * The RectTransform lookup goes through a serialized MgElementImpl helper, and explicit
 * IMgElementBase members re-expose Unity's name, gameObject, transform and enabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Mg Raw Image", 12)]
    public class MgRawImage : RawImage, IMgRawImage, IMgGraphic
    {
        /// <summary>
        /// Serialized so the helper's state is saved with the component; it backs RectTransform and
        /// IMgElementBase.Impl.
        /// </summary>
        [SerializeField]
        private MgElementImpl _impl = new MgElementImpl();

        /// <summary>
        /// Uv0 is uvRect.min; with uvRect (x 0, y 0, w 1, h 1), setting Uv0 to (0.5, 0) yields x
        /// 0.5, w 0.5, because moving min keeps max fixed.
        /// </summary>
        public Vector2 Uv0
        {
            get
            {
                return this.uvRect.min;
            }
            set
            {
                // Vector2 == compares approximately, so a change smaller than Unity's epsilon
                // returns here without touching uvRect.
                if (Uv0 == value)
                {
                    return;
                }

                // uvRect is a struct property, so C# does not allow editing its min in place; the
                // code copies it, edits the copy and assigns it back.
                var rect = this.uvRect;
                rect.min = value;
                this.uvRect = rect;
            }
        }

        /// <summary>
        /// Uv1 is uvRect.max; on (x 0, y 0, w 1, h 1), setting Uv1 to (0.5, 1) gives w 0.5 with the
        /// origin unchanged.
        /// </summary>
        public Vector2 Uv1
        {
            get
            {
                return this.uvRect.max;
            }
            set
            {
                if (Uv1 == value)
                {
                    return;
                }

                var rect = this.uvRect;
                rect.max = value;
                this.uvRect = rect;
            }
        }

        public Texture Texture
        {
            get
            {
                return this.texture;
            }
            set
            {
                this.texture = value;
            }
        }

        public RectTransform RectTransform
        {
            get
            {
                return _impl.GetRectTransform(this);
            }
        }

        public Color Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
            }
        }

        MgElementImpl IMgElementBase.Impl
        {
            get
            {
                return _impl;
            }
        }

        string IMgElementBase.name
        {
            get
            {
                return base.name;
            }
            set
            {
                base.name = value;
            }
        }

        GameObject IMgElementBase.gameObject
        {
            get
            {
                return base.gameObject;
            }
        }

        Transform IMgElementBase.transform
        {
            get
            {
                return base.transform;
            }
        }

        bool IMgElementBase.enabled
        {
            get
            {
                return base.enabled;
            }
            set
            {
                base.enabled = value;
            }
        }

        public Canvas Canvas
        {
            get
            {
                return base.canvas;
            }
        }
    }
}
