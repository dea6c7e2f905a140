/*
 * Abstract source of a TeakSyntax for a given runtime and symbol.
 */
namespace ModestTree.Teak.Engine
{
    public abstract class TeakCodegen
    {
        public abstract TeakSyntax GetSyntax(TeakRuntime runtime, SymbolInfo symbol);
    }
}
