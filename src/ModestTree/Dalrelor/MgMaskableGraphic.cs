/*
 * A maskable UGUI graphic component that also serves the Mg element interfaces. Its RectTransform
 * lookup goes through a serialized MgElementImpl helper, while Color and Canvas pass straight to
 * the Unity Graphic members. The explicit interface members re-expose Unity's name, gameObject,
 * transform and enabled for IMgElementBase and IMgCanvasElement. Rebuild turns an Mg update phase
 * into Unity's with ToUgui and hands it to the Unity rebuild.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The attributes list the component under the MGUI add-component menu and make Unity add a
    /// CanvasRenderer, which a Graphic needs in order to draw.
    /// </summary>
    [AddComponentMenu("MGUI/Mg Maskable Graphic", 35)]
    [RequireComponent(typeof(CanvasRenderer))]
    public class MgMaskableGraphic : MaskableGraphic, IMgGraphic, IMgCanvasElement
    {
        /// <summary>
        /// Serialized so the helper's state is saved with the component; it backs RectTransform and
        /// IMgElementBase.Impl.
        /// </summary>
        [SerializeField]
        private MgElementImpl _impl = new MgElementImpl();

        /// <summary>
        /// Protected, so instances come from Unity or from subclasses rather than from outside code
        /// calling new.
        /// </summary>
        protected MgMaskableGraphic()
        {
        }

        public RectTransform RectTransform
        {
            get
            {
                return _impl.GetRectTransform(this);
            }
        }

        /// <summary>
        /// Virtual with a default of 0 so subclasses can report their own priority.
        /// </summary>
        public virtual int LayoutPriority
        {
            get
            {
                return 0;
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

        public Canvas Canvas
        {
            get
            {
                return base.canvas;
            }
        }

        MgElementImpl IMgElementBase.Impl
        {
            get
            {
                return _impl;
            }
        }

        /// <summary>
        /// Converts the Mg phase with ToUgui, then calls the Graphic.Rebuild overload that takes
        /// Unity's CanvasUpdate.
        /// </summary>
        public void Rebuild(MgCanvasUpdate executing)
        {
            Rebuild(executing.ToUgui());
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

        /// <summary>
        /// Turns UIBehaviour's IsDestroyed() method into the property the interface asks for.
        /// </summary>
        bool IMgCanvasElement.IsDestroyed => IsDestroyed();

        Transform IMgCanvasElement.transform
        {
            get
            {
                return base.transform;
            }
        }
    }
}
