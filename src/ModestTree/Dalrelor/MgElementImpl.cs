using System;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// The state every Mgui element carries beside its engine component: its tags, its tooltip and
    /// a cached RectTransform.
    /// </summary>
    [Serializable]
    public class MgElementImpl
    {
        [NonSerialized]
        MgTags _tags;
        [NonSerialized]
        RectTransform _rectTransform;

        [SerializeField]
        string _tooltip;

        public MgTags Tags => _tags ?? (_tags = new MgTags());

        public string Tooltip
        {
            get => _tooltip;
            set => _tooltip = value;
        }

        public RectTransform GetRectTransform(Component owner)
        {
            if (_rectTransform == null)
                _rectTransform = owner.GetComponent<RectTransform>();
            return _rectTransform;
        }
    }
}
