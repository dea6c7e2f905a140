/*
 * Positions splitter controls inside their parent and exposes the configured click size. Both
 * layout methods activate the splitter, make it the last sibling so Unity UI draws it after its
 * siblings, anchor it to the parent's bottom-left corner and apply the given position and size.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.DorriZa
{
    public class DockSplitterHelper
    {
        readonly Settings _settings;

        public DockSplitterHelper(Settings settings)
        {
            _settings = settings;
        }

        public float SplitterClickSize
        {
            get
            {
                return _settings.SplitterClickSize;
            }
        }

        public void LayoutHorizontalSplitter(MgMonoControl splitter, Vector2 position, Vector2 size)
        {
            splitter.gameObject.SetActive(true);
            splitter.RectTransform.SetAsLastSibling();
            var rectTransform = splitter.RectTransform;
            // A bottom-centre pivot makes position the splitter's bottom middle; for example,
            // position (200,0) with size (4,300) spans x from 198 to 202.
            rectTransform.pivot = new Vector2(.5f, 0);
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.zero;
            rectTransform.anchoredPosition = position;
            rectTransform.sizeDelta = size;
        }

        public void LayoutVerticalSplitter(MgMonoControl splitter, Vector2 position, Vector2 size)
        {
            splitter.gameObject.SetActive(true);
            splitter.RectTransform.SetAsLastSibling();
            var rectTransform = splitter.RectTransform;
            // A left-middle pivot puts position at the splitter's left edge, centred vertically.
            rectTransform.pivot = new Vector2(0, 0.5f);
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.zero;
            rectTransform.anchoredPosition = position;
            rectTransform.sizeDelta = size;
        }

        [Serializable]
        public class Settings
        {
            public float SplitterClickSize;
        }
    }
}
