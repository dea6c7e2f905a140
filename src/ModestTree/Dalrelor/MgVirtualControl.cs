/*
 * A named control with no GameObject behind it, whose event-bubbling parents are a list supplied
 * by callers. SetEventBubbleParents copies the given sequence, replacing any earlier parents.
 */
using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    public class MgVirtualControl : MgVirtualControlBase
    {
        string _name;
        readonly List<IMgControl> _eventBubbleParents = new List<IMgControl>();

        public MgVirtualControl()
        {
        }

        public MgVirtualControl(string name)
        {
            _name = name;
        }

        public override string Name
        {
            get
            {
                return _name;
            }
        }

        public override void GetEventBubbleControlsInParents(bool isRaycast, List<IMgControl> buffer)
        {
            // Appends to the caller's buffer without clearing it. The isRaycast flag is ignored.
            buffer.AddRange(_eventBubbleParents);
        }

        // Used when name was not available at construction time
        public void SetName(string name)
        {
            _name = name;
        }

        public void SetEventBubbleParents(IEnumerable<IMgControl> eventBubbleParents)
        {
            _eventBubbleParents.Clear();
            _eventBubbleParents.AddRange(eventBubbleParents);
        }
    }
}
