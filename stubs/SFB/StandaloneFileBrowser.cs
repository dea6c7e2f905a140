// Stand-in of the standalone file browser add-on (namespace SFB): there is no desktop to show a
// folder dialog on, so every dialog answers as if the user had cancelled it (no paths).
namespace SFB
{
    public static class StandaloneFileBrowser
    {
        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return new string[0];
        }
    }
}
