namespace ModestTree.Dalrelor
{
    // Note that this is relevant only on 'large' screen UI, and not on mobile/VR UI. That is
    // because 99% of the time large screen users will be interacting with your application using
    // a mouse and keyboard, whereas on small screen UI (on either mobile or VR) you will want to
    // leave navigation for users to use touch or pointer screen taps to give focus to any UI
    // element rather than using our keyboard nav system.
    public interface IMgInputFieldNavigationGroup
    {
        // This function adds the specified input field to the current keyboard navigation group
        void Add(IMgInputField inputField);
    }
}
