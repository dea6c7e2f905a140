using System.Threading.Tasks;
using ModestTree.Frontend;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The project prompts of the projects menu. The buttons are given as one string of labels
    /// split by '|': two labels open the two-button prompt, three the three-button one. The
    /// first label answers First (open without an update), any other label Second, the close
    /// button Cancel; "Download Update" is an update and answers Second wherever it stands.
    /// </summary>
    public static class PopupControllerProjectPrompts
    {
        public static async Task<ProjectPromptOneButtonPopup.SelectedActions> ShowProjectPromptOneButtonPopup(
            this PopupController popupController, string title, string buttonLabels)
        {
            var labels = buttonLabels.Split('|');
            var choice = await popupController.GetProjectChoiceAsync(title, string.Empty, string.Empty, labels[0], labels[1]);

            switch (choice)
            {
                case ProjectPromptTwoButtonPopup.SelectedActions.Left:
                    return labels[0] == "Download Update"
                        ? ProjectPromptOneButtonPopup.SelectedActions.Second
                        : ProjectPromptOneButtonPopup.SelectedActions.First;
                case ProjectPromptTwoButtonPopup.SelectedActions.Right:
                    return ProjectPromptOneButtonPopup.SelectedActions.Second;
                default:
                    return ProjectPromptOneButtonPopup.SelectedActions.Cancel;
            }
        }

        public static async Task<ProjectPromptOneButtonPopup.SelectedActions> ShowProjectPromptTwoButtonPopup(
            this PopupController popupController, string title, string buttonLabels)
        {
            var labels = buttonLabels.Split('|');
            var choice = await popupController.GetProjectChoiceAsync(title, string.Empty, string.Empty, labels[0], labels[1], labels[2]);

            switch (choice)
            {
                case ProjectPromptThreeButtonPopup.SelectedActions.Left:
                    return ProjectPromptOneButtonPopup.SelectedActions.First;
                case ProjectPromptThreeButtonPopup.SelectedActions.Center:
                case ProjectPromptThreeButtonPopup.SelectedActions.Right:
                    return ProjectPromptOneButtonPopup.SelectedActions.Second;
                default:
                    return ProjectPromptOneButtonPopup.SelectedActions.Cancel;
            }
        }
    }
}
