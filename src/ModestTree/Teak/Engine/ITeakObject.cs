/*
 * Declares an object exposing a type symbol and fields addressed by index.
 */
namespace ModestTree.Teak.Engine
{
    public interface ITeakObject
    {
        SymbolInfo GetTeakType();
        void SetTeakType(TeakRuntime runtime, SymbolInfo type);
        object GetTeakField(int index);
        void SetTeakField(int index, object value);
    }
}
