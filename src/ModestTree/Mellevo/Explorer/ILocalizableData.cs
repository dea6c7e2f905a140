namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Data that a lesson keeps one copy of per language: a copy starts from the set values of
    /// the original.
    /// </summary>
    public interface ILocalizableData<T>
    {
        T DuplicateData();
    }
}
