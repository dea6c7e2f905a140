using System;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Commands the player UI sends out for slide navigation, media display and changes to scene
    /// objects.
    /// </summary>
    public static class PlayerUiCommand
    {
        public class NextSlide : Zenject.Signal<NextSlide>{}

        public class PrevSlide : Zenject.Signal<PrevSlide> {}

        /// <summary>
        /// Moves to the slide given by the state data, not one step at a time.
        /// </summary>
        public class MoveSlide : Zenject.Signal<MoveSlide, StateData>{}

        public class DisplayVideo : Zenject.Signal<DisplayVideo, Guid> {}

        public class DisplayImage : Zenject.Signal<DisplayImage, Guid> {}

        public class DisplayQuestion : Zenject.Signal<DisplayQuestion, Guid> {}

        /// <summary>
        /// The scene object is named by Pid; the media commands above use a Guid.
        /// </summary>
        public class ToggleSceneObjectVisibility : Zenject.Signal<ToggleSceneObjectVisibility, Pid> {}
        public class ToggleSceneObjectHighlight : Zenject.Signal<ToggleSceneObjectHighlight, Pid> {}
        public class ToggleSceneObjectEffect : Zenject.Signal<ToggleSceneObjectEffect, Pid> {}

    }

#if !MODEST_EXPLORER
    public enum DrawMode
    {
        AddPointOnPress,
        AddPointsWhilePressed,
        Shape,
        Position,
        Rotation,
        Scale
    }
#endif

    public enum FreeModeType
    {
        Animation,
        Expand,
        Move,

        Xray,
        
        SolidColor,
        Glow,
        NoEffect,
        Highlight,
        Visibility,
        None,
    }
}
