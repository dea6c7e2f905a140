namespace ModestTree.Util
{
    /// <summary>
    /// The version written at the root of every document. Serializers compare the version they are
    /// given against the numbers below to read documents of older layouts.
    /// </summary>
    public static class SerializationVersion
    {
        public const int Value = 249;
    }

    public static class SerializationVersions
    {
        public const int Version159_RemovedExplodeMethods = 159;
        public const int Version216_RemoveInteractToolVisibility = 216;
        public const int Version223_SinglePlayerCanHidePresenterUi = 223;
    }
}
