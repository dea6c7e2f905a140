/*
 * Wraps a compiler-filled SymbolData together with its runtime and a template table, so that one
 * shared definition can be viewed open or with concrete template arguments bound. Nearly every
 * accessor first invokes one of the optional compiler hook delegates stored on the data, then
 * reads the field that hook fills, so data is completed lazily on first use. Encoded references
 * (declaring, base, interface, parameter, value and return types) become SymbolInfo values through
 * SymbolEncoder.Decode against this instance's template table. GetSystemType maps type symbols
 * onto .NET reflection types through a process-wide name cache. WriteVmLabel renders the textual
 * labels that ToString returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ModestTree.Mellevo;

namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// A simple struct holding teak symbol data together with the template
    /// table it is resolved against.
    /// </summary>
    public partial struct SymbolInfo : IEquatable<SymbolInfo>
    {
        // typecache
        private static readonly Dictionary<string, Type> _typeCache = new Dictionary<string, Type>();

        // MANDATORY
        private readonly TeakRuntime _runtime;
        /// <summary>
        /// Null only for Empty and default(SymbolInfo); IsEmpty tests this field. The data object
        /// is shared by reference with every view built from it (GetTemplateApplied passes the same
        /// one), so values stored on it, such as SystemTypeInfo, are seen by all of those views.
        /// </summary>
        private readonly SymbolData _symbolData;

        // set once, readonly thereafter
        private readonly SymbolInfo[] _templateTable;

        // OPTIONAL
        private Type _systemType;

        /// <summary>
        /// Multiplier applied before each component is added in GetHashCode; the value is used as
        /// given.
        /// </summary>
        private const int HashOffset = -1521134295;

        public SymbolInfo(
            TeakRuntime runtime,
            SymbolData symbolData,
            SymbolInfo[] templateTable)
        {
            // The table array is stored as passed, without copying; GetNestedMethod,
            // GetNestedProperty and GetNestedIndexer hand in this instance's own array, so several
            // symbols can share one table.
            _runtime = runtime;
            _symbolData = symbolData;
            _templateTable = templateTable;
            _systemType = null;
        }

        /// <summary>
        /// Builds the first view of a symbol: each template slot holds the open form of the
        /// matching OpenTypes entry, each with an empty table of its own. OpenTypes is indexed up
        /// to TemplateTableLength, so it must have at least that many entries. Example: data with
        /// two open types yields a two-slot table holding those two open types.
        /// </summary>
        public static SymbolInfo Create(TeakRuntime runtime, SymbolData data)
        {
            SymbolInfo[] templateTable;

            if (data.TemplateTableLength > 0)
            {
                // expand the template table
                templateTable = new SymbolInfo[data.TemplateTableLength];
                for (int i = 0; i < data.TemplateTableLength; i++)
                {
                    templateTable[i] = new SymbolInfo(runtime, data.OpenTypes[i], new SymbolInfo[0]);
                }
            }
            else
            {
                // Symbols without template slots share the static zero-length array instead of
                // allocating one each.
                templateTable = EmptySet;
            }

            return new SymbolInfo(
                runtime,
                data,
                templateTable);
        }

        /// <summary>
        /// return the invalid symbol
        /// </summary>
        public static readonly SymbolInfo Empty = new SymbolInfo(null, null, null);

        /// <summary>
        /// The symbol data filled in by the compiler.
        /// </summary>
        public SymbolData Data => _symbolData;

        public ISource Source
        {
            get
            {
                CompilerInitialize();
                return _symbolData.Source;
            }
        }

        public SymbolIndex AssemblyIndex
        {
            get
            {
                // registered symbols only
                CompilerRegisterSymbol();
                // Equals and GetHashCode read this property, so comparing or hashing a symbol runs
                // the register hook and depends on these two fields being set.
                Assert.That(_symbolData.Assembly != null);
                Assert.That(_symbolData.RuntimeLabel != null);

                return new SymbolIndex(_symbolData.Assembly, _symbolData.RuntimeLabel, _symbolData.Name);
            }
        }

        /// <summary>
        /// Returns the held array itself, not a copy; writing into it changes what this symbol and
        /// any symbol sharing the array resolve against.
        /// </summary>
        public SymbolInfo[] InheritableTemplateTable => _templateTable;

        /// <summary>
        /// Counts every slot, inherited ones from an enclosing declaration plus this symbol's own;
        /// TemplateArgumentCount counts only the own open types. The count comes from the data, not
        /// from the length of the held array.
        /// </summary>
        public int TemplateTableCount
        {
            get
            {
                CompilerInitialize();
                return _symbolData.TemplateTableLength;
            }
        }

        public TeakAttribute Attributes
        {
            get
            {
                CompilerBuildAttributes();
                return _symbolData.Attributes;
            }
        }

        /// <summary>
        /// Unlike most accessors this one tolerates an empty symbol and reports
        /// SymbolClasses.Empty, so WriteVmLabel on Empty matches no case and appends nothing.
        /// </summary>
        public SymbolClasses SymbolClass
        {
            get
            {
                if (_symbolData == null)
                {
                    return SymbolClasses.Empty;
                }

                CompilerInitialize();
                return _symbolData.SymbolClass;
            }
        }

        public SystemTypeInfo SystemTypeInfo
        {
            get
            {
                // After the system name is resolved, a missing SystemTypeInfo is replaced by a
                // fresh one stored on the shared data, so later reads and every SymbolInfo over
                // the same data get that same object.
                CompilerResolveSystemName();
                if (_symbolData.SystemTypeInfo == null)
                {
                    // robust to missing type alias'
                    _symbolData.SystemTypeInfo = new SystemTypeInfo();
                }

                return _symbolData.SystemTypeInfo;
            }
        }

        public string Name
        {
            get
            {
                CompilerInitialize();
                return _symbolData.Name;
            }
        }

        /// <summary>
        /// Each Compiler* method invokes the matching delegate on the data only if both the data
        /// and the delegate are present, and otherwise does nothing. Accessors call the hook that
        /// fills the fields they read next: initialize for flags and names, populate-types for
        /// nested types, populate-members for methods, properties and indexers, resolve-syntax for
        /// signatures, resolve-base for base types, build-attributes and build-syntax for
        /// attributes and field counts.
        /// </summary>
        public void CompilerInitialize()
        {
            _symbolData?.CompilerInitialize?.Invoke();
        }

        public void CompilerRegisterSymbol()
        {
            _symbolData?.CompilerRegisterSymbol?.Invoke();
        }

        public void CompilerPopulateTypes()
        {
            _symbolData?.CompilerPopulateTypes?.Invoke();
        }


        public void CompilerPopulateMembers()
        {
            _symbolData?.CompilerPopulateMembers?.Invoke();
        }

        public void CompilerResolveSystemName()
        {
            _symbolData?.CompilerResolveSystemName?.Invoke();
        }

        public void CompilerResolveBase()
        {
            _symbolData?.CompilerResolveBase?.Invoke();
        }

        public void CompilerResolveSyntax()
        {
            _symbolData?.CompilerResolveSyntax?.Invoke();
        }

        public void CompilerBuildAttributes()
        {
            _symbolData?.CompilerBuildAttributes?.Invoke();
        }

        public void CompilerBuildSyntax()
        {
            _symbolData?.CompilerBuildSyntax?.Invoke();
        }

        /// <summary>
        /// No declaring reference yields Empty, which label writing and GetSystemType treat like a
        /// top-level symbol. Otherwise the reference is decoded against this symbol's table, so any
        /// template slots it names are read from this view.
        /// </summary>
        public SymbolInfo GetDeclaringType()
        {
            CompilerInitialize();
            return _symbolData.DeclaringType == null
                ? SymbolInfo.Empty
                : SymbolEncoder.Decode(_runtime, _symbolData.DeclaringType, _templateTable);
        }

        public SymbolInfo GetTemplateTable(int index)
        {
            CompilerInitialize();
            // The bound is the data's TemplateTableLength, not the held array's length; the index
            // covers inherited slots too, unlike GetTemplateArgument.
            Assert.That(index >= 0 && index < _symbolData.TemplateTableLength, "index out of range of template table");

            return _templateTable[index];
        }

        /// <summary>
        /// Lazy iterator: nothing runs until enumeration starts, and TemplateTableCount, with its
        /// hook call, is read again on every step.
        /// </summary>
        public IEnumerable<SymbolInfo> GetTemplateTable()
        {
            for (int i = 0; i < TemplateTableCount; i++)
            {
                yield return GetTemplateTable(i);
            }
        }

        public bool Equals(SymbolInfo other)
        {
            // untyped leaves have no symbol info
            if (IsEmpty || other.IsEmpty)
            {
                // Two empty symbols are equal and an empty one never equals a non-empty one. This
                // check has to come first because AssemblyIndex below dereferences the data.
                return IsEmpty && other.IsEmpty;
            }

            // Same runtime and same assembly index means the same definition; the loop then tells
            // instantiations apart. Example: one definition applied once with A and once with B
            // passes this test but differs at slot 0, so the result is false.
            if (_runtime != other._runtime || AssemblyIndex != other.AssemblyIndex)
            {
                return false;
            }

            // The other table is indexed with this symbol's slot count, so it must hold at least
            // that many entries; entries compare recursively through this same method.
            for (int i = 0; i < _symbolData.TemplateTableLength; i++)
            {
                if (!_templateTable[i].Equals(other._templateTable[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj is SymbolInfo symbolInfo)
            {
                return Equals(symbolInfo);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Combines the same parts Equals compares, runtime, assembly index and every template
            // slot, so equal symbols hash alike. Each step multiplies by HashOffset and adds the
            // next hash; overflow wraps in the default unchecked context.
            int hashCode = 210838234;
            hashCode = hashCode * HashOffset + _runtime.GetHashCode();
            hashCode = hashCode * HashOffset + AssemblyIndex.GetHashCode();
            for (int i = 0; i < _symbolData.TemplateTableLength; i++)
            {
                hashCode = hashCode * HashOffset + _templateTable[i].GetHashCode();
            }

            return hashCode;
        }

        public bool IsEmpty => _symbolData == null;
        /// <summary>
        /// IsInvalid and IsGlobal answer false for Empty instead of comparing its class.
        /// </summary>
        public bool IsInvalid => IsEmpty ? false : SymbolClass == SymbolClasses.Invalid;
        public bool IsGlobal => IsEmpty ? false : SymbolClass == SymbolClasses.Global;

        /// <summary>
        /// Global, teak and imported types and delegates, open template parameters, arrays, null
        /// and void all count as types; the type-only accessors below assert this.
        /// </summary>
        public bool IsType
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                switch (SymbolClass)
                {
                    case SymbolClasses.Global:
                    case SymbolClasses.TeakType:
                    case SymbolClasses.TeakDelegate:
                    case SymbolClasses.ImportType:
                    case SymbolClasses.ImportDelegate:
                    case SymbolClasses.Open:
                    case SymbolClasses.Array:
                    case SymbolClasses.Null:
                    case SymbolClasses.Void:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Void counts as imported alongside imported types and delegates; GetSystemType uses this
        /// to decide whether a declaring type is a .NET container for nested lookup.
        /// </summary>
        public bool IsImportType
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                switch (SymbolClass)
                {
                    case SymbolClasses.ImportType:
                    case SymbolClasses.ImportDelegate:
                    case SymbolClasses.Void:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool IsMethod
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                switch (SymbolClass)
                {
                    case SymbolClasses.TeakMethod:
                    case SymbolClasses.ImportMethod:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Fields are reported as properties, so AllowGet, AllowSet, GetValueType and the property
        /// label form apply to them as well.
        /// </summary>
        public bool IsProperty
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                switch (SymbolClass)
                {
                    case SymbolClasses.TeakProperty:
                    case SymbolClasses.TeakField:
                    case SymbolClasses.ImportProperty:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool IsIndexer
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                switch (SymbolClass)
                {
                    case SymbolClasses.TeakIndexer:
                    case SymbolClasses.ImportIndexer:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// The four modifier flags share one pattern: false for Empty, otherwise the initialize
        /// hook runs and the flag is read from the data.
        /// </summary>
        public bool IsStatic
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                CompilerInitialize();
                return _symbolData.IsStatic;
            }
        }

        public bool IsVirtual
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                CompilerInitialize();
                return _symbolData.IsVirtual;
            }
        }

        public bool IsAbstract
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                CompilerInitialize();
                return _symbolData.IsAbstract;
            }
        }

        public bool IsOverride
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                CompilerInitialize();
                return _symbolData.IsOverride;
            }
        }

        public bool IsVoidType
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                return SymbolClass == SymbolClasses.Void;
            }
        }

        /// <summary>
        /// Checks this symbol and one level of its table only; a slot that is itself an applied
        /// type with an open argument is not looked into further. Inherited slots are included
        /// because the loop runs to TemplateTableCount.
        /// </summary>
        public bool ContainsOpenTypes()
        {
            if (SymbolClass == SymbolClasses.Open)
            {
                return true;
            }

            for (int i = 0; i < TemplateTableCount; i++)
            {
                if (_templateTable[i].SymbolClass == SymbolClasses.Open)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends a label by recursing into the symbols this one refers to; a class that no case
        /// lists appends nothing.
        /// </summary>
        public void WriteVmLabel(StringBuilder sb)
        {
            switch (SymbolClass)
            {
                case SymbolClasses.Invalid:
                    sb.Append("INVALID");
                    return;

                case SymbolClasses.Global:
                    sb.Append("global");
                    return;

                case SymbolClasses.Void:
                    sb.Append("void");
                    return;

                case SymbolClasses.Null:
                    sb.Append("null");
                    return;

                case SymbolClasses.Array:
                    // Arrays keep their element type in own template slot 0. Rank minus one commas
                    // go between the brackets, so a rank-3 array of T writes "T[,,]".
                    var elementType = GetArrayElementType();
                    elementType.WriteVmLabel(sb);

                    sb.Append('[');
                    for (int i = 1; i < ArrayRank; i++)
                    {
                        sb.Append(',');
                    }

                    sb.Append(']');
                    return;

                case SymbolClasses.TeakType:
                case SymbolClasses.TeakDelegate:
                case SymbolClasses.ImportType:
                case SymbolClasses.ImportDelegate:
                case SymbolClasses.Open:
                    // The declaring type is written as a dotted prefix unless it is absent or
                    // global, then the own template arguments follow in angle brackets. Example:
                    // type B nested in A with arguments X and Y writes "A.B<X, Y>".
                    var declaringType = GetDeclaringType();
                    if (declaringType.IsEmpty == false && declaringType.IsGlobal == false)
                    {
                        declaringType.WriteVmLabel(sb);
                        sb.Append(".");
                    }

                    sb.Append(Name);
                    if (TemplateArgumentCount > 0)
                    {
                        sb.Append("<");

                        var templateType = GetTemplateArgument(0);
                        templateType.WriteVmLabel(sb);

                        for (int i = 1; i < TemplateArgumentCount; i++)
                        {
                            sb.Append(", ");

                            templateType = GetTemplateArgument(i);
                            templateType.WriteVmLabel(sb);
                        }

                        sb.Append(">");
                    }

                    return;

                case SymbolClasses.TeakProperty:
                case SymbolClasses.TeakField:
                case SymbolClasses.ImportProperty:
                    // Properties and fields write value type, a space, the optional declaring
                    // prefix and the name, e.g. "X A.Count".
                    var valueType = GetValueType();
                    valueType.WriteVmLabel(sb);
                    sb.Append(" ");

                    var memberDeclaringType = GetDeclaringType();
                    if (memberDeclaringType.IsEmpty == false && memberDeclaringType.SymbolClass != SymbolClasses.Global)
                    {
                        memberDeclaringType.WriteVmLabel(sb);
                        sb.Append(".");
                    }

                    sb.Append(Name);

                    return;

                case SymbolClasses.TeakIndexer:
                case SymbolClasses.ImportIndexer:
                    valueType = GetValueType();
                    valueType.WriteVmLabel(sb);
                    sb.Append(" ");

                    // Indexers write the declaring type with no empty or global check, then their
                    // parameter types in square brackets, e.g. "X A[Y, Z]".
                    GetDeclaringType().WriteVmLabel(sb);

                    sb.Append("[");
                    if (ParameterCount > 0)
                    {
                        valueType = GetParameterType(0);
                        valueType.WriteVmLabel(sb);

                        for (int i = 1; i < ParameterCount; i++)
                        {
                            sb.Append(", ");

                            valueType = GetParameterType(i);
                            valueType.WriteVmLabel(sb);
                        }
                    }

                    sb.Append("]");
                    return;


                case SymbolClasses.TeakMethod:
                case SymbolClasses.ImportMethod:
                {
                    // Methods write an optional "abstract " marker, return type, declaring prefix,
                    // name, own template arguments and parameter types in parentheses. Example:
                    // non-abstract method M of A returning void, with argument T and parameters X
                    // and Y, writes "void A.M<T>(X, Y)".
                    if (IsAbstract)
                    {
                        sb.Append("abstract ");
                    }

                    var returnType = GetReturnType();
                    returnType.WriteVmLabel(sb);
                    sb.Append(" ");

                    var type = GetDeclaringType();
                    if (type.IsEmpty == false && type.IsGlobal == false)
                    {
                        type.WriteVmLabel(sb);
                        sb.Append(".");
                    }

                    sb.Append(Name);
                    if (TemplateArgumentCount > 0)
                    {
                        sb.Append("<");

                        var templateType = GetTemplateArgument(0);
                        templateType.WriteVmLabel(sb);

                        for (int i = 1; i < TemplateArgumentCount; i++)
                        {
                            sb.Append(", ");

                            templateType = GetTemplateArgument(i);
                            templateType.WriteVmLabel(sb);
                        }

                        sb.Append(">");
                    }

                    sb.Append("(");
                    if (ParameterCount > 0)
                    {
                        var parameterType = GetParameterType(0);
                        parameterType.WriteVmLabel(sb);

                        for (int i = 1; i < ParameterCount; i++)
                        {
                            sb.Append(", ");

                            parameterType = GetParameterType(i);
                            parameterType.WriteVmLabel(sb);
                        }
                    }

                    sb.Append(")");
                    return;
                }
            }
        }

        public int TemplateArgumentCount
        {
            get
            {
                // Only own open types count; inherited slots before TemplateTableOffset are
                // excluded.
                Assert.That(
                    IsType || IsMethod,
                    "{0} does not support {1}",
                    nameof(TemplateArgumentCount),
                    SymbolClass);

                CompilerInitialize();
                return _symbolData.OpenTypes.Length;
            }
        }

        /// <summary>
        /// Makes a new view over the same data: the inherited prefix is copied from this table and
        /// each own slot takes the caller's argument, or the open type when that argument is Empty.
        /// templateList needs one entry per own open type. Example: offset 1, two open types and
        /// list [Empty, X] give slots [inherited, first open type, X].
        /// </summary>
        public SymbolInfo GetTemplateApplied(SymbolInfo[] templateList)
        {
            Assert.That(
                IsType || IsMethod,
                "{0} does not support {1}",
                nameof(GetTemplateApplied),
                SymbolClass);

            // Populate-types runs before the offset and open types are read; each call builds and
            // returns a fresh table.
            CompilerPopulateTypes();

            // we only resolve class and method templates.
            var templateTable = new SymbolInfo[_symbolData.TemplateTableLength];
            int templateIndex = 0;

            for (int i = 0; i < _symbolData.TemplateTableOffset; i++, templateIndex++)
            {
                templateTable[templateIndex] = _templateTable[i];
            }

            // Own slots start right after the inherited prefix; the first loop already leaves the
            // index at that value.
            templateIndex = _symbolData.TemplateTableOffset;
            for (int i = 0; i < _symbolData.OpenTypes.Length; i++, templateIndex++)
            {
                if (templateList[i].IsEmpty)
                {
                    // we just want the open version of the type.
                    var openType = new SymbolInfo(
                        _runtime,
                        _symbolData.OpenTypes[i],
                        null);
                    // The open form is built with a null table, so it has no slots of its own to
                    // resolve against.
                    templateTable[templateIndex] = openType;
                }
                else
                {
                    templateTable[templateIndex] = templateList[i];
                }
            }

            var resolvedFunction = new SymbolInfo(
                _runtime,
                _symbolData,
                templateTable);

            return resolvedFunction;
        }

        /// <summary>
        /// Acts like GetTemplateApplied with every own argument Empty: inherited slots keep
        /// whatever this view has bound, while own slots go back to open types.
        /// </summary>
        public SymbolInfo GetTemplateDefinition()
        {
            Assert.That(
                IsType || IsMethod,
                "{0} does not support {1}",
                nameof(GetTemplateDefinition),
                SymbolClass);

            CompilerPopulateTypes();

            // we only resolve class and method templates.
            var templateTable = new SymbolInfo[_symbolData.TemplateTableLength];
            int templateIndex = 0;

            for (int i = 0; i < _symbolData.TemplateTableOffset; i++, templateIndex++)
            {
                templateTable[templateIndex] = _templateTable[i];
            }

            templateIndex = _symbolData.TemplateTableOffset;
            for (int i = 0; i < _symbolData.OpenTypes.Length; i++, templateIndex++)
            {
                // we just want the open version of the type.
                var openType = new SymbolInfo(
                    _runtime,
                    _symbolData.OpenTypes[i],
                    null);
                templateTable[templateIndex] = openType;
            }

            var resolvedFunction = new SymbolInfo(
                _runtime,
                _symbolData,
                templateTable);

            return resolvedFunction;
        }

        public SymbolInfo GetTemplateArgument(int index)
        {
            Assert.That(
                IsType || IsMethod,
                "{0} does not support {1}",
                nameof(GetTemplateArgument),
                SymbolClass);

            CompilerInitialize();
            Assert.That(index >= 0 && index < _symbolData.OpenTypes.Length, "invalid template index");
            // Own argument i lives at table slot TemplateTableOffset + i; with an offset of 2,
            // argument 0 is slot 2.
            return _templateTable[_symbolData.TemplateTableOffset + index];
        }

        /// <summary>
        /// As an iterator, this assertion runs only when enumeration begins, not when the method is
        /// called; the same holds for every Get*s enumerator below.
        /// </summary>
        public IEnumerable<SymbolInfo> GetTemplateArguments()
        {
            Assert.That(
                IsType || IsMethod,
                "{0} does not support {1}",
                nameof(GetTemplateArguments),
                SymbolClass);

            for (int i = 0; i < TemplateArgumentCount; i++)
            {
                yield return GetTemplateArgument(i);
            }
        }

        // common type properties
        // ---------------------------
        public int ArrayRank
        {
            // Both WriteVmLabel and GetSystemType use the rank, where 1 means a single-dimension
            // array.
            get
            {
                Assert.That(
                    IsType,
                    "{0} does not support {1}",
                    nameof(ArrayRank),
                    SymbolClass);

                CompilerInitialize();
                return _symbolData.ArrayRank;
            }
        }

        public bool IsConst
        {
            get
            {
                if (IsEmpty)
                {
                    return false;
                }

                CompilerInitialize();
                return _symbolData.IsConst;
            }
        }

        // import aggregate type properties
        // ---------------------------
        public int InterfaceTypesCount
        {
            // Interface and delegate-parameter counts need resolve-syntax, nested types need
            // populate-types, methods, properties and indexers need populate-members, and the
            // field count needs build-syntax; an absent array counts as zero.
            get
            {
                Assert.That(
                    IsType,
                    "{0} does not support {1}",
                    nameof(InterfaceTypesCount),
                    SymbolClass);

                CompilerResolveSyntax();
                return _symbolData?.InterfaceTypes?.Length ?? 0;
            }
        }

        public int NestedTypesCount
        {
            get
            {
                Assert.That(
                    IsType,
                    "{0} does not support {1}",
                    nameof(NestedTypesCount),
                    SymbolClass);

                CompilerPopulateTypes();
                return _symbolData?.NestedTypes?.Length ?? 0;
            }
        }

        public int NestedMethodsCount
        {
            get
            {
                Assert.That(
                    IsType,
                    "{0} does not support {1}",
                    nameof(NestedMethodsCount),
                    SymbolClass);

                CompilerPopulateMembers();
                return _symbolData?.NestedMethods?.Length ?? 0;
            }
        }

        public int NestedPropertiesCount
        {
            get
            {
                Assert.That(
                    IsType,
                    "{0} does not support {1}",
                    nameof(NestedPropertiesCount),
                    SymbolClass);

                CompilerPopulateMembers();
                return _symbolData?.NestedProperties?.Length ?? 0;
            }
        }

        public int NestedIndexersCount
        {
            get
            {
                Assert.That(
                    IsType,
                    "{0} does not support {1}",
                    nameof(NestedIndexersCount),
                    SymbolClass);

                CompilerPopulateMembers();
                return _symbolData?.NestedIndexers?.Length ?? 0;
            }
        }

        public int DelegateParameterCount
        {
            get
            {
                Assert.That(
                    IsType,
                    "{0} does not support {1}",
                    nameof(DelegateParameterCount),
                    SymbolClass);

                CompilerResolveSyntax();
                return _symbolData?.ParameterTypes?.Length ?? 0;
            }
        }

        public int TotalFieldsCount
        {
            get
            {
                Assert.That(
                    IsType,
                    "{0} does not support {1}",
                    nameof(TotalFieldsCount),
                    SymbolClass);

                CompilerBuildSyntax();
                // The field count is read from the data as a number, not taken from an array
                // length.
                return _symbolData?.FieldsTableCount ?? 0;
            }
        }

        public SymbolInfo GetInterfaceType(int index)
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetInterfaceType),
                SymbolClass);

            CompilerResolveSyntax();
            // Decoded against this table, so template slots an interface reference names are read
            // through this view.
            return SymbolEncoder.Decode(_runtime, _symbolData.InterfaceTypes[index], _templateTable);
        }

        public IEnumerable<SymbolInfo> GetInterfaceTypes()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetInterfaceTypes),
                SymbolClass);

            for (int i = 0; i < InterfaceTypesCount; i++)
            {
                yield return GetInterfaceType(i);
            }
        }

        /// <summary>
        /// Returns the base class of a type or empty if the type extends object
        /// </summary>
        public SymbolInfo GetBaseType()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetBaseType),
                SymbolClass);

            // Resolve-base is a hook separate from resolve-syntax and must run before the base
            // reference is decoded against this table.
            CompilerResolveBase();
            return SymbolEncoder.Decode(_runtime, _symbolData.BaseType, _templateTable);
        }

        public SymbolInfo GetBaseMethod()
        {
            Assert.That(
                IsMethod,
                "{0} does not support {1}",
                nameof(GetBaseMethod),
                SymbolClass);

            // Walks upward starting at the declaring type's base and takes the first matching
            // method; the nearest ancestor wins. Returns Empty when the chain ends with no match,
            // which relies on GetBaseType yielding an empty symbol at the root.
            var thisVirtual = VirtualIndex;
            var result = Empty;
            var type = GetDeclaringType().GetBaseType();
            while (result.IsEmpty && !type.IsEmpty)
            {
                foreach (var method in type.GetNestedMethods())
                {
                    // A same-named method that is neither virtual, override nor abstract is
                    // skipped, as is one in a different virtual slot.
                    if ((method.IsVirtual || method.IsOverride || method.IsAbstract) &&
                        Name == method.Name &&
                        method.VirtualIndex == thisVirtual)
                    {
                        result = method;
                        break;
                    }
                }

                type = type.GetBaseType();
            }

            return result;
        }

        public SymbolInfo GetArrayElementType()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetArrayElementType),
                SymbolClass);

            CompilerResolveSyntax();
            // The element type is own template argument 0, the same slot WriteVmLabel reads.
            return GetTemplateArgument(0);
        }

        public SymbolInfo GetDelegateReturnType()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetDelegateReturnType),
                SymbolClass);

            CompilerResolveSyntax();
            return SymbolEncoder.Decode(_runtime, _symbolData.ReturnType, _templateTable);
        }

        public SymbolInfo GetDelegateParameterType(int index)
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetDelegateParameterType),
                SymbolClass);

            CompilerResolveSyntax();
            return SymbolEncoder.Decode(_runtime, _symbolData.ParameterTypes[index], _templateTable);
        }

        public IEnumerable<SymbolInfo> GetDelegateParameterTypes()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetDelegateParameterTypes),
                SymbolClass);

            for (int i = 0; i < DelegateParameterCount; i++)
            {
                yield return GetDelegateParameterType(i);
            }
        }

        public TeakAttribute GetDelegateParameterAttributes(int index)
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetDelegateParameterAttributes),
                SymbolClass);

            // Returns null when no attributes exist or the index is out of range, whereas the
            // parameter-type getters index their arrays directly.
            CompilerBuildAttributes();
            if (_symbolData.ParameterAttributes != null)
            {
                if (index >= 0 && index < _symbolData.ParameterAttributes.Length)
                {
                    return _symbolData.ParameterAttributes[index];
                }
            }

            return null;
        }

        // nested types carry the enclosing template table followed by their own open types
        public SymbolInfo GetNestedType(int index)
        {
            // The nested table is sized by the nested symbol's own length; this type's whole table
            // is copied to the front, so a nested type of an applied outer sees the outer's bound
            // arguments, and the nested symbol's own open types start at its TemplateTableOffset.
            // Example: outer with one slot bound to X, nested with offset 1 and one open type,
            // gives [X, open].
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetNestedType),
                SymbolClass);

            CompilerPopulateTypes();

            // Nested entries hold an index into the runtime's data, looked up on every call;
            // nothing is cached on this struct.
            var symbol = _runtime.LookupData(_symbolData.NestedTypes[index].Index);

            var templateTable = new SymbolInfo[symbol.TemplateTableLength];
            int templateIndex = 0;
            for (int i = 0; i < _symbolData.TemplateTableLength; i++, templateIndex++)
            {
                templateTable[templateIndex] = _templateTable[i];
            }

            templateIndex = symbol.TemplateTableOffset;
            for (int i = 0; i < symbol.OpenTypes.Length; i++, templateIndex++)
            {
                // we just want the open version of the type.
                var openType = new SymbolInfo(
                    _runtime,
                    symbol.OpenTypes[i],
                    null);
                templateTable[templateIndex] = openType;
            }

            return new SymbolInfo(_runtime, symbol, templateTable);
        }

        public IEnumerable<SymbolInfo> GetNestedTypes()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetNestedTypes),
                SymbolClass);

            for (int i = 0; i < NestedTypesCount; i++)
            {
                yield return GetNestedType(i);
            }
        }
        
        public SymbolInfo GetNestedMethod(int index)
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetNestedMethod),
                SymbolClass);

            CompilerPopulateMembers();

            var symbol = _runtime.LookupData(_symbolData.NestedMethods[index].Index);
            if (symbol.OpenTypes.Length == 0)
            {
                // non-generic methods carry the declaring type's template table.
                return new SymbolInfo(_runtime, symbol, _templateTable);
            }

            // Generic methods get a new table: this type's slots followed directly by the method's
            // own open types. Unlike GetNestedType, the own slots start at this type's length
            // rather than at the method's offset.
            var templateTable = new SymbolInfo[symbol.TemplateTableLength];
            int builderIndex = 0;

            for (int i = 0; i < _symbolData.TemplateTableLength; i++, builderIndex++)
            {
                templateTable[builderIndex] = _templateTable[i];
            }

            for (int i = 0; i < symbol.OpenTypes.Length; i++, builderIndex++)
            {
                // we just want the open version of the type.
                var openType = new SymbolInfo(
                    _runtime,
                    symbol.OpenTypes[i],
                    null);
                templateTable[builderIndex] = openType;
            }

            var resolvedType = new SymbolInfo(
                _runtime,
                symbol,
                templateTable);

            return resolvedType;
        }

        public IEnumerable<SymbolInfo> GetNestedMethods()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetNestedMethods),
                SymbolClass);

            for (int i = 0; i < NestedMethodsCount; i++)
            {
                yield return GetNestedMethod(i);
            }
        }

        public SymbolInfo GetNestedIndexer(int index)
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetNestedIndexer),
                SymbolClass);

            CompilerPopulateMembers();

            var symbol = _runtime.LookupData(_symbolData.NestedIndexers[index].Index);
            // Indexers and properties never get slots of their own and share this type's array as
            // is.
            return new SymbolInfo(_runtime, symbol, _templateTable);
        }

        public IEnumerable<SymbolInfo> GetNestedIndexers()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetNestedIndexers),
                SymbolClass);

            for (int i = 0; i < NestedIndexersCount; i++)
            {
                yield return GetNestedIndexer(i);
            }
        }

        public SymbolInfo GetNestedProperty(int index)
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetNestedProperty),
                SymbolClass);

            CompilerPopulateMembers();

            var symbol = _runtime.LookupData(_symbolData.NestedProperties[index].Index);
            return new SymbolInfo(_runtime, symbol, _templateTable);
        }

        public IEnumerable<SymbolInfo> GetNestedProperties()
        {
            Assert.That(
                IsType,
                "{0} does not support {1}",
                nameof(GetNestedProperties),
                SymbolClass);

            for (int i = 0; i < NestedPropertiesCount; i++)
            {
                yield return GetNestedProperty(i);
            }
        }
        
        public int ParameterCount
        {
            get
            {
                Assert.That(
                    IsIndexer || IsMethod,
                    "{0} does not support {1}",
                    nameof(ParameterCount),
                    SymbolClass);

                CompilerResolveSyntax();
                // Parameter counts come from resolve-syntax; absent parameter types count as zero.
                return _symbolData?.ParameterTypes?.Length ?? 0;
            }
        }

        public int VirtualIndex
        {
            get
            {
                Assert.That(
                    IsProperty || IsIndexer || IsMethod,
                    "{0} does not support {1}",
                    nameof(VirtualIndex),
                    SymbolClass);

                CompilerResolveSyntax();
                // GetBaseMethod matches this slot number against methods of ancestor types.
                return _symbolData.VirtualIndex;
            }
        }

        public bool AllowGet
        {
            get
            {
                Assert.That(
                    IsIndexer || IsProperty,
                    "{0} does not support {1}",
                    nameof(AllowGet),
                    SymbolClass);

                CompilerInitialize();
                return _symbolData.AllowGet;
            }
        }

        public bool AllowSet
        {
            get
            {
                Assert.That(
                    IsIndexer || IsProperty,
                    "{0} does not support {1}",
                    nameof(AllowSet),
                    SymbolClass);

                CompilerInitialize();
                return _symbolData.AllowSet;
            }
        }

        public SymbolInfo GetValueType()
        {
            Assert.That(
                IsIndexer || IsProperty,
                "{0} does not support {1}",
                nameof(GetValueType),
                SymbolClass);

            CompilerResolveSyntax();
            return SymbolEncoder.Decode(_runtime, _symbolData.ValueType, _templateTable);
        }

        public SymbolReference GetParameter(int index)
        {
            Assert.That(
                IsIndexer || IsMethod,
                "{0} does not support {1}",
                nameof(GetParameter),
                SymbolClass);

            CompilerResolveSyntax();
            // The encoded reference is returned undecoded, so slots it names are not resolved
            // through this table; GetParameterType decodes it.
            return _symbolData.ParameterTypes[index];
        }

        public SymbolInfo GetParameterType(int index)
        {
            Assert.That(IsIndexer || IsMethod,
                "{0} does not support {1}",
                nameof(GetParameterType),
                SymbolClass);

            CompilerResolveSyntax();
            return SymbolEncoder.Decode(_runtime, _symbolData.ParameterTypes[index], _templateTable);
        }

        public IEnumerable<SymbolInfo> GetParameterTypes()
        {
            Assert.That(IsIndexer || IsMethod,
                "{0} does not support {1}",
                nameof(GetParameterType),
                SymbolClass);

            for (int i = 0; i < ParameterCount; i++)
            {
                yield return GetParameterType(i);
            }
        }

        public TeakAttribute GetParameterAttributes(int index)
        {
            Assert.That(IsIndexer || IsMethod,
                "{0} does not support {1}",
                nameof(GetParameterAttributes),
                SymbolClass);

            CompilerBuildAttributes();
            if (_symbolData.ParameterAttributes != null)
            {
                if (index >= 0 && index < _symbolData.ParameterAttributes.Length)
                {
                    return _symbolData.ParameterAttributes[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike the other flag properties this one has no IsEmpty check before reading the data.
        /// </summary>
        public bool IsExtension
        {
            get
            {
                CompilerInitialize();
                return _symbolData.IsExtension;
            }
        }

        public SymbolInfo GetReturnType()
        {
            // No class check here: it reads the same ReturnType field GetDelegateReturnType does,
            // decoded against this table.
            CompilerResolveSyntax();
            return SymbolEncoder.Decode(_runtime, _symbolData.ReturnType, _templateTable);
        }

        public string GetParameterName(int index)
        {
            CompilerResolveSyntax();
            // Names come straight from the data array with no range check beyond the array's own.
            return _symbolData.ParameterNames[index];
        }

        public TeakSyntax GetRuntimeSyntax(TeakRuntime runtime)
        {
            CompilerResolveSyntax();
            Assert.That(_symbolData.Codegen != null, "no codegen defined for {0}", this);
            // Codegen receives the runtime passed in, which need not be this symbol's own,
            // together with this view.
            return _symbolData.Codegen.GetSyntax(runtime, this);
        }

        public Type GetSystemType()
        {
            // The result is kept in a field of this struct value, so only the copy the call ran on
            // keeps it. A null result and the early returns below leave nothing cached, so the
            // work is repeated on the next call.
            if (_systemType != null)
            {
                // it has been initialized
                return _systemType;
            }

            if (IsInvalid || IsEmpty)
            {
                // it will never be truthy
                return null;
            }

            Assert.That(IsType, "symbol '{0}' is not a type", this);
            CompilerResolveSystemName();

            Type type;

            // build the system type
            if (SymbolClass == SymbolClasses.Void)
            {
                type = typeof(void);
            }
            else if (SymbolClass == SymbolClasses.Array)
            {
                // A failed element lookup makes the whole array type null rather than throwing.
                var elementType = GetArrayElementType().GetSystemType();
                if (elementType == null)
                {
                    type = null;
                }
                else
                {
                    // MakeArrayType() gives the single-dimension T[] type, while MakeArrayType(1)
                    // would give a distinct rank-1 multi-dimension type, so rank 1 uses the
                    // parameterless overload.
                    type = ArrayRank == 1
                        ? elementType.MakeArrayType()
                        : elementType.MakeArrayType(ArrayRank);
                }
            }
            else
            {
                // resolve the type based on whether its inner and outer types are
                // nested
                var declaringType = GetDeclaringType();
                var systemName = _symbolData.SystemName;
                // A null system name means no .NET counterpart. A declaring type that is absent,
                // global or not imported means the name is looked up as a top-level type name.
                if (systemName == null)
                {
                    type = null;
                }
                else if (declaringType.IsEmpty || declaringType.IsGlobal || !declaringType.IsImportType)
                {
                    // top level type
                    if (!_typeCache.TryGetValue(systemName, out type))
                    {
                        type = Type.GetType(systemName);
                        // Failures are cached as well: a null entry stops repeated Type.GetType
                        // calls for the same name. The dictionary is static, so all runtimes and
                        // all symbols share it.
                        _typeCache.Add(systemName, type);
                    }

                    // The assembly that holds core types differs between runtimes. If a name
                    // qualified with System.Private.CoreLib cannot be found, retry with the
                    // assembly part stripped.
                    if (type == null && systemName.Contains("System.Private.CoreLib"))
                    {

                        // Keeps the text before the first comma, dropping the assembly part; e.g.
                        // "System.Int32, System.Private.CoreLib" becomes "System.Int32", which is
                        // then looked up and cached under that shorter key.
                        var unityType = systemName.Substring(0, systemName.IndexOf(','));

                        if (!_typeCache.TryGetValue(unityType, out type))
                        {
                            type = Type.GetType(unityType);
                            _typeCache.Add(unityType, type);
                        }
                    }
                }
                else
                {
                    // resolve the inner type
                    var containerType = declaringType.GetSystemType();

                    // Type.GetNestedType(string) searches the public nested types of the
                    // container's resolved .NET type.
                    type = containerType.GetNestedType(systemName);

                    Assert.That(
                        type != null,
                        "system type '" + systemName + "' not defined in scope of " + containerType.FullName);
                }
            }

            if (type != null)
            {
                if (type.IsGenericTypeDefinition)
                {
                    // .NET generic arguments of a nested type include those of its enclosing
                    // types, and the table is read from slot 0, inherited slots included.
                    var templateTypes = type.GetGenericArguments();

                    for (int i = 0; i < templateTypes.Length; i++)
                    {
                        var template = GetTemplateTable(i);
                        // A void argument ends the lookup at once with null, which is not cached.
                        if (template.SymbolClass == SymbolClasses.Void)
                        {
                            // currently unsupported since its not strictly necessary
                            // for CONSTRUCTORS
                            return null;
                        }
                        else if (template.SymbolClass != SymbolClasses.Open)
                        {
                            // Open slots keep the definition's own generic parameter, so the
                            // result can stay partly open; bound slots resolve recursively.
                            templateTypes[i] = template.GetSystemType();

                            if (templateTypes[i] == null)
                            {
                                // abort on any failures
                                return null;
                            }
                        }
                    }

                    type = type.MakeGenericType(templateTypes);
                }

                // Fills the type info stored on the shared data, creating it first through the
                // SystemTypeInfo property if needed.
                SystemTypeInfo.PopulateFromType(type);
            }

            _systemType = type;
            return type;
        }

        public bool RefersToType(Type type)
        {
            // Short-circuits: the type info check runs only when the direct comparison fails, by
            // which time GetSystemType has populated the info for a resolved type.
            return GetSystemType() == type || SystemTypeInfo.RefersToType(type);
        }

        public override string ToString()
        {
            // Empty has no data, so it is labelled here instead of going through WriteVmLabel.
            if (IsEmpty)
            {
                return "<empty>";
            }

            var builder = new StringBuilder();
            WriteVmLabel(builder);
            return builder.ToString();
        }

        /// <summary>
        /// These operators are necessary for unit tests 
        /// </summary>
        public static bool operator ==(SymbolInfo lhs, SymbolInfo rhs)
        {
            // Both operators forward to Equals(SymbolInfo), so default(SymbolInfo) == Empty is
            // true.
            return lhs.Equals(rhs);
        }

        public static bool operator !=(SymbolInfo lhs, SymbolInfo rhs)
        {
            return !lhs.Equals(rhs);
        }

        /// <summary>
        /// Every symbol that Create builds without template slots shares this array; being
        /// zero-length, nothing can be stored in it.
        /// </summary>
        public static readonly SymbolInfo[] EmptySet = new SymbolInfo[0];
    }
}
