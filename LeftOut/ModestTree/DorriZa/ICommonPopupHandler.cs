using System.Threading.Tasks;

namespace ModestTree.DorriZa
{
    // This is the interface that third parties should use to raise "flare guns" that are indepdendent of
    // the window system. For example, if you'd Like to tell the user that all their changes have been saved, you
    // might raise a popup using this interface.
    public interface ICommonPopupHandler
    {
        /// <summary>
        /// Returns without waiting for the user. Use DisplayMessageAsync when code must run only
        /// after the message is dismissed.
        /// </summary>
        void DisplayMessage(string title, string message);

        Task DisplayMessageAsync(string title, string message);

        /// <summary>
        /// The choices are given as a variable argument list, so callers can pass any number of
        /// labels.
        /// </summary>
        Task<int> GetChoiceAsync(string title, string message, params string[] choices);
        Task<int> GetChoiceAsync(
            string title, string placeholderText, int confirmChoice, int cancelChoice, string choice0, string choice1);
        Task<int> GetChoiceAsync(
            string title, string placeholderText, int confirmChoice, int cancelChoice, string choice0, string choice1,
            string choice2);

        Task<string> PromptForInputAsync(string title, string placeholderText, string okButtonText, string cancelButtonText);
    }
}
