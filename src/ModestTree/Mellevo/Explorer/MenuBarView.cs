/*
 * Holds, with no logic of its own, a menu bar's untagged root control, its tagged list and
 * background, and four icon sprites.
 */
using ModestTree.Util;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class MenuBarView : UiView
    {
        public MgControl Root;

        [UiTag("MenuList")]
        public MgList List;

        [UiTag("MenuListBackground")]
        public MgImage Background;

        public Sprite StateDetailsIcon;
        public Sprite FreePlayModesIcon;
        public Sprite ArModeIcon;
        public Sprite PartsListIcon;
    }
}
