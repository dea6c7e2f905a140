namespace ModestTree.Mellevo.Explorer
{
    public enum LanguageSupportLevel
    {
        Full,
        Partial,
        Unknown,
        /// <summary>
        /// The project's common languages, which every part of the project supports.
        /// </summary>
        All = Full
    }

    /// <summary>
    /// Selected and Downloaded exclude each other, and the binder treats both as chosen.
    /// </summary>
    public enum ModelLocalState
    {
        None,
        Downloaded,
        Selected,
        /// <summary>
        /// Found in the project folder's manifests: shown as downloaded.
        /// </summary>
        CurrentUpToDate = Downloaded,
        /// <summary>
        /// The only language of a project: not chosen by the user, it is downloaded anyway.
        /// </summary>
        NoneIsDownloading = None
    }

    /// <summary>
    /// None means read-only, Single keeps one selection, Multiple allows select-all.
    /// </summary>
    public enum SelectionMode
    {
        None,
        Single,
        Multiple
    }
}
