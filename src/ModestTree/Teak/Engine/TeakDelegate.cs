
/*
 * Pairs a target object with a method symbol and the syntax that invokes it. HasMethod is false
 * when the symbol is empty, as in Empty.
 */
namespace ModestTree.Teak.Engine
{
	public class TeakDelegate
	{
	    public readonly object Target;
		public readonly SymbolInfo Method;
		public readonly TeakSyntax Invoker;

		public static readonly TeakDelegate Empty = new TeakDelegate(null, SymbolInfo.Empty, null);

		public TeakDelegate(object target, SymbolInfo method, TeakSyntax invoker)
		{
            Target = target;
            Method = method;
			Invoker = invoker;
		}

	    public bool HasMethod
	    {
            get { return !Method.IsEmpty; }
	    }
    }
}
