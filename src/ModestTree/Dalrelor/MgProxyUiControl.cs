/*
 * Abstract control that relays each input, focus and drag callback it receives to a second control
 * supplied by ActualControl, which may be null. Every override runs the base handler first. Then,
 * when a child exists, it points the args' Control, DragSource or DragDest at the child and calls
 * the child's matching Trigger method. There are two relay patterns. Enter, start, drop, click,
 * double-click, wheel, key down, key press, mouse down and raycast are skipped if the args are
 * already used, and are marked used when the child's Trigger returns true. Exit, end, tick, mouse
 * up, key up and focus are always relayed.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    // This is used to "forward" events from one control to another
    //
    // Here's the order of how things pass to the child if you register an event
    // on both this and the child control:
    //
    //  - This control is given the event first
    //  - MgProxyControl forwards the event to the child control if it is not already used
    //  - The child control is given the event assuming it's not used already
    public abstract class MgProxyUiControl : MgUiControl
    {
        /// <summary>
        /// Child that receives relayed events. Every relay checks it for null, so a proxy without a
        /// child runs only its own handlers.
        /// </summary>
        protected abstract IMgControl ActualControl
        {
            get;
        }

        /// <summary>
        /// Lists the proxy before the child, each added only when enabled and not destroyed. An
        /// enabled child is therefore still listed while the proxy itself is disabled.
        /// </summary>
        public override void GetEventBubbleControlsSelf(bool isRaycast, List<IMgControl> buffer)
        {
            if (IsEnabled && !IsDestroyed)
            {
                buffer.Add(this);
            }
            if (ActualControl != null && ActualControl.IsEnabled && !ActualControl.IsDestroyed)
            {
                buffer.Add(ActualControl);
            }
        }

        /// <summary>
        /// Focus is mirrored rather than moved: both controls see the gain, the proxy's own handler
        /// first.
        /// </summary>
        protected override void OnMgFocusGained()
        {
            base.OnMgFocusGained();

            if (ActualControl != null)
            {
                ActualControl.TriggerFocusGained();
            }
        }

        protected override void OnMgFocusLost()
        {
            base.OnMgFocusLost();

            if (ActualControl != null)
            {
                ActualControl.TriggerFocusLost();
            }
        }

        /// <summary>
        /// Mouse up and key up are relayed whatever IsUsed says, so the child sees every release
        /// even after the proxy's handler used it.
        /// </summary>
        protected override void OnMgMouseUp(MgMouseUpArgs args)
        {
            base.OnMgMouseUp(args);

            if (ActualControl != null)
            {
                // The args object is retargeted in place and never restored, so anything reading
                // args.Control after this returns sees the child.
                args.Control = ActualControl;
                ActualControl.TriggerMouseUp(args);
            }
        }

        protected override void OnMgKeyUp(MgKeyUpArgs args)
        {
            base.OnMgKeyUp(args);

            if (ActualControl != null)
            {
                args.Control = ActualControl;
                ActualControl.TriggerKeyUp(args);
            }
        }

        /// <summary>
        /// Exit, end and tick relays ignore IsUsed, so the child always hears them.
        /// </summary>
        protected override void OnMgDragSourceExit(MgDragExitArgs args)
        {
            base.OnMgDragSourceExit(args);

            if (ActualControl != null)
            {
                args.DragSource = ActualControl;
                ActualControl.TriggerDragSourceExit(args);
            }
        }

        protected override void OnMgDragDestDrop(MgDragDropArgs args)
        {
            base.OnMgDragDestDrop(args);

            // A drop already used by the proxy's own handler is not offered to the child. The
            // child's true result is turned into Use, so the caller sees the event as handled.
            if (ActualControl != null && !args.IsUsed)
            {
                args.DragDest = ActualControl;

                if (ActualControl.TriggerDragDestDrop(args))
                {
                    args.Use();
                }
            }
        }

        protected override void OnMgDragSourceEnd(MgDragEndArgs args)
        {
            base.OnMgDragSourceEnd(args);

            if (ActualControl != null)
            {
                args.DragSource = ActualControl;
                ActualControl.TriggerDragSourceEnd(args);
            }
        }

        /// <summary>
        /// Same gate as the destination drop, but the args are retargeted through DragSource and
        /// DragDest is left as it was.
        /// </summary>
        protected override void OnMgDragSourceDrop(MgDragDropArgs args)
        {
            base.OnMgDragSourceDrop(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.DragSource = ActualControl;

                if (ActualControl.TriggerDragSourceDrop(args))
                {
                    args.Use();
                }
            }
        }

        /// <summary>
        /// Exit is relayed unconditionally, unlike enter. A child can therefore see an exit for an
        /// enter it never received, when the proxy's handler used that enter.
        /// </summary>
        protected override void OnMgMouseExit(MgMouseExitArgs args)
        {
            base.OnMgMouseExit(args);

            if (ActualControl != null)
            {
                args.Control = ActualControl;
                ActualControl.TriggerMouseExit(args);
            }
        }

        protected override void OnMgDragDestEnter(MgDragEnterArgs args)
        {
            base.OnMgDragDestEnter(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.DragDest = ActualControl;

                if (ActualControl.TriggerDragDestEnter(args))
                {
                    args.Use();
                }
            }
        }

        /// <summary>
        /// Runs repeatedly during a drag, and each call sets DragSource to the child again before
        /// relaying.
        /// </summary>
        protected override void OnMgDragSourceTick(MgDragTickArgs args)
        {
            base.OnMgDragSourceTick(args);

            if (ActualControl != null)
            {
                args.DragSource = ActualControl;
                ActualControl.TriggerDragSourceTick(args);
            }
        }

        protected override void OnMgDragDestTick(MgDragTickArgs args)
        {
            base.OnMgDragDestTick(args);

            if (ActualControl != null)
            {
                args.DragDest = ActualControl;
                ActualControl.TriggerDragDestTick(args);
            }
        }

        protected override void OnMgDragDestExit(MgDragExitArgs args)
        {
            base.OnMgDragDestExit(args);

            if (ActualControl != null)
            {
                args.DragDest = ActualControl;
                ActualControl.TriggerDragDestExit(args);
            }
        }

        protected override void OnMgDragSourceEnter(MgDragEnterArgs args)
        {
            base.OnMgDragSourceEnter(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.DragSource = ActualControl;

                if (ActualControl.TriggerDragSourceEnter(args))
                {
                    args.Use();
                }
            }
        }

        /// <summary>
        /// The child gets the enter only if the proxy's own handlers did not use the args.
        /// </summary>
        protected override void OnMgMouseEnter(MgMouseEnterArgs args)
        {
            base.OnMgMouseEnter(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.Control = ActualControl;

                if (ActualControl.TriggerMouseEnter(args))
                {
                    args.Use();
                }
            }
        }

        protected override void OnMgDragSourceStart(MgDragStartArgs args)
        {
            base.OnMgDragSourceStart(args);

            if (ActualControl != null && !args.IsUsed)
            {
                 args.DragSource = ActualControl;

                if (ActualControl.TriggerDragSourceStart(args))
                {
                    args.Use();
                }
            }
        }

        protected override void OnMgMouseDoubleClick(MgMouseClickArgs args)
        {
            base.OnMgMouseDoubleClick(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.Control = ActualControl;

                if (ActualControl.TriggerMouseDoubleClick(args))
                {
                    args.Use();
                }
            }
        }

        protected override void OnMgMouseWheel(MgMouseWheelArgs args)
        {
            base.OnMgMouseWheel(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.Control = ActualControl;

                if (ActualControl.TriggerMouseWheel(args))
                {
                    args.Use();
                }
            }
        }

        protected override void OnMgMouseClick(MgMouseClickArgs args)
        {
            base.OnMgMouseClick(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.Control = ActualControl;

                if (ActualControl.TriggerMouseClick(args))
                {
                    args.Use();
                }
            }
        }

        protected override void OnMgKeyPress(MgKeyPressArgs args)
        {
            base.OnMgKeyPress(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.Control = ActualControl;

                if (ActualControl.TriggerKeyPress(args))
                {
                    args.Use();
                }
            }
        }

        protected override void OnMgKeyDown(MgKeyDownArgs args)
        {
            base.OnMgKeyDown(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.Control = ActualControl;

                if (ActualControl.TriggerKeyDown(args))
                {
                    args.Use();
                }
            }
        }

        protected override void OnMgMouseDown(MgMouseDownArgs args)
        {
            base.OnMgMouseDown(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.Control = ActualControl;

                if (ActualControl.TriggerMouseDown(args))
                {
                    args.Use();
                }
            }
        }

        /// <summary>
        /// Raycast follows the gated pattern: the base handler runs first, so the proxy can use the
        /// raycast before the child is asked.
        /// </summary>
        protected override void OnMgMouseRaycast(MgMouseRaycastArgs args)
        {
            base.OnMgMouseRaycast(args);

            if (ActualControl != null && !args.IsUsed)
            {
                args.Control = ActualControl;

                if (ActualControl.TriggerMouseRaycast(args))
                {
                    args.Use();
                }
            }
        }
    }
}
