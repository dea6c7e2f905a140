using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ModestTree
{
	public class TeakImportAttribute : Attribute
    {
		/// <summary>
		/// Left null when the parameterless constructor is used.
		/// </summary>
		public string TypeName;

        public TeakImportAttribute()
        { }

        public TeakImportAttribute(string typeName)
        {
			TypeName = typeName;
        }
    }

    public class TeakCoroutineAttribute : Attribute
    {
        public TeakCoroutineAttribute()
        { }
    }

    public class TeakIgnoreAttribute : Attribute
    {
        public TeakIgnoreAttribute()
        { }
    }

    public class TeakTypeAttribute : Attribute
    {
        public string TypeString;

        public TeakTypeAttribute(string typeString)
        {
            TypeString = typeString;
        }
    }

    // This instructs the solver to look for solveText inside the current node
    public class TeakAutoParameterAttribute : Attribute
    {
        public string SolveText;
        public TeakAutoParameterAttribute()
        { }

        public TeakAutoParameterAttribute(string solveText)
        {
            SolveText = solveText;
        }
    }

    // This is used for flagging methods and properties with general attributes.
    // The attribute should encode a valid bitfield list item name, or a comma delimited
    // list of bitfield list item names
    // For example, an action with a param attribute should look like:
    //    [TeakAttribute("param")]
    //    private float _param;
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = true)]
    public class TeakAttributeAttribute : Attribute
    {
        public string Attribute;
        public object Value;

        public TeakAttributeAttribute(string attribute)
        {
            Attribute = attribute;
        }

        public TeakAttributeAttribute(string attribute, object value)
        {
            Attribute = attribute;
            Value = value;
        }
    }

    /// <summary>
    /// AllowMultiple lets one member carry several hints.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = true)]
    public class TeakHintAttribute : Attribute
    {
        public string Attribute;
        public string Solvable;
        public string Filename;
        public int LineNumber;

        public TeakHintAttribute(
            string attribute, string solvable,
            [CallerFilePath] string filename = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            Attribute = attribute;
            Solvable = solvable;

            // Only the file name is kept, so the directory part of the source path is dropped.
            Filename = Path.GetFileName(filename);
            LineNumber = lineNumber;
        }
    }
}
