/*
 * Holds the delegates through which the file browser popup reaches its storage and its host:
 * listing folders and files, checking and creating entries, filtering what is shown or selectable,
 * and asking for confirmation.
 */
using System.Threading.Tasks;

namespace ModestTree.Mellevo
{
    public partial class FileBrowserPopup
    {
        public delegate Task<bool> CheckEntry(string path);
        public delegate Task<string[]> GetEntries(string path);
        public delegate bool ItemPredicate(FileBrowserPopup sender, bool isFolder, string path);
        public delegate Task<bool> NewDirectory(string parent, string relativeToParentPath);
        public delegate Task<bool> Prompt(string path);

        /// <summary>
        /// The popup receives one instance by injection. It checks ShowFilter, SelectionFilter and
        /// the three prompts for null before use, and calls the listing, existence and create
        /// delegates directly.
        /// </summary>
        public class EventCallbacks
        {
            public GetEntries GetDirectories;
            public GetEntries GetFiles;
            public CheckEntry DoesEntryExist;
            public NewDirectory CreateDirectory;
            public ItemPredicate ShowFilter;
            public ItemPredicate SelectionFilter;
            public Prompt DisplayOverwritePrompt;
            public Prompt DisplayCreatePrompt;
            public Prompt DisplaySelectPrompt;
        }
    }
}
