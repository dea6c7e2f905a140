/*
 * Layout element whose minimum sizes are fixed serialized values and whose preferred sizes follow
 * a target list's total layout size, clamped between that minimum and a serialized cap. Each size
 * returns -1 when its flag is off, which Unity's layout system treats as unset. Layout is marked
 * dirty on enable and again every LateUpdate so parents see list size changes.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace ModestTree.Dalrelor
{
    public class MgListLayoutElement : LayoutElement
    {
        [SerializeField]
        MgList _targetList;

        [SerializeField]
        bool _useMinWidth;

        [SerializeField]
        float _minWidth;

        [SerializeField]
        bool _usePreferredWidth;

        [SerializeField]
        float _preferredWidth;

        [SerializeField]
        bool _useMinHeight;

        [SerializeField]
        float _minHeight;

        [SerializeField]
        bool _usePreferredHeight;

        [SerializeField]
        float _preferredHeight;

        public override float minHeight
        {
            get
            {
                return _useMinHeight ? _minHeight : -1;
            }
        }

        public override float preferredHeight
        {
            get
            {
                if (!_usePreferredHeight)
                {
                    return -1;
                }

                if (_targetList == null)
                {
                    return _minHeight;
                }

                // Example: min 50, cap 300 and a list 420 tall give 300; with the min flag off,
                // minHeight is -1 so only the cap limits it.
                return Mathf.Clamp(_targetList.LayoutTotalHeight, minHeight, _preferredHeight);
            }
        }

        public override float minWidth
        {
            get
            {
                return _useMinWidth ? _minWidth : -1;
            }
        }

        public override float preferredWidth
        {
            get
            {
                if (!_usePreferredWidth)
                {
                    return -1;
                }

                if (_targetList == null)
                {
                    // Without a list the serialized minimum is returned even when its own flag is
                    // off.
                    return _minWidth;
                }

                return Mathf.Clamp(_targetList.LayoutTotalWidth, minWidth, _preferredWidth);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        // We use late update here since content resizers use late update and it's not expensive/problematic
        // to update here
        private void LateUpdate()
        {
            SetDirty();
        }
    }
}
