/*
 * Base for controls that exist only in code. They never report being destroyed, are enabled by
 * default and have raycast events on. They bubble events only to themselves, while enabled.
 * IsEnabledStream reports each actual change in the enabled flag.
 */
using System.Collections.Generic;
using UniRx;

namespace ModestTree.Dalrelor
{
    public abstract class MgVirtualControlBase : MgControl
    {
        bool _isEnabled;
        readonly Subject<bool> _isEnabledStream = new Subject<bool>();

        public MgVirtualControlBase()
        {
            UseRaycastEvent = true;
            // The field starts false, so this assignment fires OnNext(true) before anyone can
            // subscribe.
            IsEnabled = true;
        }

        public abstract override string Name
        {
            get;
        }

        public IObservableRx<bool> IsEnabledStream
        {
            get
            {
                return _isEnabledStream;
            }
        }

        public override bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                // Setting the same value again emits nothing.
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    _isEnabledStream.OnNext(value);
                }
            }
        }

        public override bool IsDestroyed
        {
            get
            {
                return false;
            }
        }

        public override void GetEventBubbleControlsInSiblings(bool isRaycast, List<IMgControl> buffer)
        {
            // Always leaf in hierarchy
        }

        public override void GetEventBubbleControlsInParents(bool isRaycast, List<IMgControl> buffer)
        {
        }

        public override void GetEventBubbleControlsSelf(bool isRaycast, List<IMgControl> buffer)
        {
            // A disabled control adds nothing, so it drops out of event bubbling.
            if (IsEnabled && !IsDestroyed)
            {
                buffer.Add(this);
            }
        }

        public override bool UseRaycastEvent
        {
            get;
            set;
        }

        /// <summary>
        /// An auto-property, so focusability starts false until set.
        /// </summary>
        public override bool IsFocusable
        {
            get;
            set;
        }
    }

}
