namespace ModestTree.Mellevo
{
    // The goal is to take something like EditorCommonCommands
    // and return "Editor Common Commands"
    // which is the default unless you override the IIdPrettifier
    // installed in the container
    public interface IIdPrettifier
    {
        string Prettify(string id);
    }
}
