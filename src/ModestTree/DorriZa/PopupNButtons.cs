using ModestTree.Util;
using UniRx;

namespace ModestTree.DorriZa
{
    // This is the base class of popups that encompasses the PopupYesNo class but this one also has 
    // the flexibility to add a third button for another option.
    public abstract class PopupNButtons : PopupBase
    {
        /// <summary>
        /// Works like a yes/no popup, but the subclass can have any number of buttons.
        /// </summary>
        public abstract string Message { get; set; }

        /// <summary>
        /// The index selects the button; the same index comes out on ResultIntStream.
        /// </summary>
        public abstract void SetButtonLabel(int index, string label);

        /// <summary>
        /// Emits the index of the button that was pressed.
        /// </summary>
        public abstract IObservableRx<int> ResultIntStream { get; }
    }
}
