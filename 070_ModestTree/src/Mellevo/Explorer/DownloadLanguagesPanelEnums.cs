namespace ModestTree.Mellevo.Explorer
{
    public enum LanguageSupportLevel
    {
        Full,
        Partial,
        Unknown
    }

    /// <summary>
    /// Selected and Downloaded exclude each other, and the binder treats both as chosen.
    /// </summary>
    public enum ModelLocalState
    {
        None,
        Downloaded,
        Selected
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
