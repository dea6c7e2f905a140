/*
 * Enumerates symbol kinds: Teak-declared and imported members plus special kinds, with Invalid as
 * the zero value and so the default.
 */
namespace ModestTree.Teak.Engine
{
    public enum SymbolClasses
    {
        Invalid,
        Global,
        TeakType,
        TeakDelegate,
        TeakMethod,
        TeakProperty,
        TeakField,
        TeakIndexer,
        ImportType,
        ImportDelegate,
        ImportMethod,
        ImportProperty,
        ImportIndexer,
        Open,
        Array,
        Null,
        Void,
        Empty
    }
}
