/*
 * Declares the events a player raises when hierarchy items are added, removed or reparented and
 * when a console message is added, with one argument struct per event.
 */
namespace ModestTree.Teak.Engine
{
    using System;

    public interface ITeakPlayerEvents
    {
        event Action<HiearchyItemAddedArgs> HiearchyItemAdded;
        event Action<HiearchyItemRemovedArgs> HiearchyItemRemoved;
        event Action<HiearchyItemReparentedArgs> HiearchyItemReparented;
        event Action<ConsoleMessageArgs> ConsoleMessageAdded;
    }

    public struct HiearchyItemAddedArgs
    {
        public ITeakPlayerObject NewParent;
        public ITeakPlayerObject Value;
    }

    public struct HiearchyItemRemovedArgs
    {
        public ITeakPlayerObject OldParent;
        public ITeakPlayerObject Value;
    }

    /// <summary>
    /// Carries both parents, so a handler can update the old and new location at once.
    /// </summary>
    public struct HiearchyItemReparentedArgs
    {
        public ITeakPlayerObject OldParent;
        public ITeakPlayerObject NewParent;
        public ITeakPlayerObject Value;
    }

    public struct ConsoleMessageArgs
    {
        public string Text;
        public ISource[] Source;
    }
}
