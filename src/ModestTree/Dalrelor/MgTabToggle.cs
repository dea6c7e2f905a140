/*
 * Tab component that requires an MgToggle on the same GameObject and holds a title text plus
 * colors for the selected and unselected states. Its RectTransform and toggle are looked up lazily
 * and cached on first access. The title and colors are plain get/set properties backed by
 * serialized fields.
 */
using ModestTree;
using UnityEngine;
using UnityEngine.EventSystems;
using Color = UnityEngine.Color;
using ModestTree.Dalrelor.Internal;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Unity adds an MgToggle when this component is added, so the Toggle lookup has a component to
    /// find.
    /// </summary>
    [RequireComponent(typeof(MgToggle))]
    public class MgTabToggle : UIBehaviour
    {
        [SerializeField]
        MgText _titleText;

        /// <summary>
        /// Both colors default to white, so the two states look the same until they are set.
        /// </summary>
        [SerializeField]
        Color _selectedTextColor = Color.white;

        [SerializeField]
        Color _unselectedTextColor = Color.white;

        RectTransform _rectTransform;
        IMgToggle _toggle;

        public RectTransform RectTransform
        {
            // Looked up on first access and kept in the field; later calls reuse it.
            get { return _rectTransform ?? (_rectTransform = gameObject.GetComp<RectTransform>()); }
        }

        public IMgToggle Toggle
        {
            // Found as the concrete MgToggle component but stored and exposed as IMgToggle.
            get { return _toggle ?? (_toggle = gameObject.GetComp<MgToggle>()); }
        }

        public MgText TitleText
        {
            get
            {
                return _titleText;
            }
            set
            {
                _titleText = value;
            }
        }

        public Color SelectedTextColor
        {
            get
            {
                return _selectedTextColor;
            }
            set
            {
                _selectedTextColor = value;
            }
        }

        public Color UnselectedTextColor
        {
            get
            {
                return _unselectedTextColor;
            }
            set
            {
                _unselectedTextColor = value;
            }
        }
    }
}
