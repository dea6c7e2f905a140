using System;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The prompts that the asset move, copy and rename commands show: message boxes and a text
    /// input with a label and a confirm button. The host that shows them implements it.
    /// </summary>
    public abstract class PipelinePromptsUtilBase
    {
        public enum Dialogs
        {
            Ok
        }

        public struct DialogBoxResponse<T>
        {
            public T Key;
            public string DisplayText;
        }

        /// <summary>
        /// Gives the text entered, or null when the prompt was cancelled.
        /// </summary>
        public abstract Task<string> InputPrompt(
            string title, string inputLabel, string message, string initialValue, string confirmText);
        public abstract Task MessageBox(string title, string message, Dialogs dialogType);
        /// <summary>
        /// Gives the key of the button chosen, or null when none was.
        /// </summary>
        public abstract Task<T?> MessageBox<T>(string title, string message, params DialogBoxResponse<T>[] responses)
            where T : struct, Enum;
    }
}
