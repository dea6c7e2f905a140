/*
 * Keeps the loaded assemblies by name and builds name tables of global types, methods and
 * properties from each assembly's global data, in load order. It also compiles bytecode on first
 * request for method invokers, property getters and setters, and static and instance initializers,
 * and caches each result. Reinitialize swaps the assembly set, empties every bytecode and type
 * cache, and rebuilds the global tables. Symbol lookups go either to the two RUNTIME sentinel
 * types or to the named assembly's symbol table. The nested fork routines walk the VM call stack
 * one frame per step, calling exit procedures to pause a fork and entry procedures to resume it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using ModestTree.Mellevo;

namespace ModestTree.Teak.Engine
{
    public class TeakRuntime
    {
        /// <summary>
        /// Kept in step with _assemblyList: the dictionary answers name lookups, while the list
        /// keeps load order for UpdateGlobalSymbols and EnumerateData.
        /// </summary>
        private readonly Dictionary<string, TeakAssembly> _assemblyLookup = new Dictionary<string, TeakAssembly>();
        private readonly List<TeakAssembly> _assemblyList = new List<TeakAssembly>();

        /// <summary>
        /// Each list keeps every global symbol in load order. The matching name dictionary holds
        /// one symbol per name, so if two symbols share a name, the later one wins the lookup while
        /// both stay in the list.
        /// </summary>
        private readonly List<SymbolInfo> _globalTypes = new List<SymbolInfo>();
        private readonly List<SymbolInfo> _globalMethods = new List<SymbolInfo>();
        private readonly List<SymbolInfo> _globalProperties = new List<SymbolInfo>();

        private readonly Dictionary<string, SymbolInfo> _globalTypeLookup = new Dictionary<string, SymbolInfo>();
        private readonly Dictionary<string, SymbolInfo> _globalMethodLookup = new Dictionary<string, SymbolInfo>();
        private readonly Dictionary<string, SymbolInfo> _globalPropertyLookup = new Dictionary<string, SymbolInfo>();

        /// <summary>
        /// Sentinel types that belong to no loaded assembly; LookupData resolves them through the
        /// RUNTIME assembly name.
        /// </summary>
        private readonly SymbolInfo _invalidType;
        private readonly SymbolInfo _nullType;

        /// <summary>
        /// Maps a CLR type to the import symbol found for it. An entry is added only on a match, so
        /// a type with no match is scanned for again on each call.
        /// </summary>
        private readonly Dictionary<Type, SymbolInfo> _teakTypes = new Dictionary<Type, SymbolInfo>();
        /// <summary>
        /// Open array and lambda types, keyed by rank, so each rank's symbol is searched for and
        /// created only once.
        /// </summary>
        private readonly Dictionary<int, SymbolInfo> _arrayTypes = new Dictionary<int, SymbolInfo>();
        private readonly Dictionary<int, SymbolInfo> _lambdaTypes = new Dictionary<int, SymbolInfo>();

        /// <summary>
        /// Bytecode caches keyed by symbol. A null value records that the symbol has no entrypoint,
        /// so later calls skip the check. Reinitialize empties all five.
        /// </summary>
        private readonly Dictionary<SymbolInfo, TeakBytecode> _methodCache = new Dictionary<SymbolInfo, TeakBytecode>();
        private readonly Dictionary<SymbolInfo, TeakBytecode> _propertyGetterCache = new Dictionary<SymbolInfo, TeakBytecode>();
        private readonly Dictionary<SymbolInfo, TeakBytecode> _propertySetterCache = new Dictionary<SymbolInfo, TeakBytecode>();
        private readonly Dictionary<SymbolInfo, TeakBytecode> _staticInitializerCache = new Dictionary<SymbolInfo, TeakBytecode>();
        private readonly Dictionary<SymbolInfo, TeakBytecode> _instanceInitializerCache = new Dictionary<SymbolInfo, TeakBytecode>();

        /// <summary>
        /// Nothing in this class writes to this table, and Reinitialize leaves it untouched.
        /// </summary>
        public readonly Dictionary<string, object> StaticsTable = new Dictionary<string, object>();

        /// <summary>
        /// Built once in the constructor; Reinitialize does not rebuild them.
        /// </summary>
        private readonly TeakBytecode _pauseForkRoutine;
        private readonly TeakBytecode _resumeForkRoutine;

        /// <summary>
        /// The sentinels and fork routines are created before the first Reinitialize and keep the
        /// same instances across later calls to it.
        /// </summary>
        public TeakRuntime(params TeakAssembly[] assemblies)
        {
            _invalidType = CreateInvalidType();
            _nullType = CreateNullType();
            _pauseForkRoutine = ForkRoutines.CreatePauseRoutine(this);
            _resumeForkRoutine = ForkRoutines.CreateResumeRoutine(this);

            Reinitialize(assemblies);
        }

        public IReadOnlyList<TeakAssembly> Assemblies
        {
            get { return _assemblyList; }
        }

        public IReadOnlyList<SymbolInfo> GlobalTypes
        {
            get { return _globalTypes; }
        }

        public IReadOnlyList<SymbolInfo> GlobalMethods
        {
            get { return _globalMethods; }
        }

        public IReadOnlyList<SymbolInfo> GlobalProperties
        {
            get { return _globalProperties; }
        }

        public SymbolInfo InvalidType
        {
            get { return _invalidType; }
        }

        public SymbolInfo NullType
        {
            get { return _nullType; }
        }

        public SymbolInfo VoidType
        {
            // typeof(void) is used here because void cannot be a generic type argument. Like the
            // other built-in type properties, this fails the assertion in GetTeakType if no loaded
            // assembly imports the type.
            get { return GetTeakType(typeof(void)); }
        }

        public SymbolInfo IntType
        {
            get { return GetTeakType<int>(); }
        }

        public SymbolInfo BoolType
        {
            get { return GetTeakType<bool>(); }
        }

        public SymbolInfo ObjectType
        {
            get { return GetTeakType<object>(); }
        }

        public SymbolInfo StringType
        {
            get { return GetTeakType<string>(); }
        }

        public SymbolInfo DelegateType
        {
            get { return GetTeakType<TeakDelegate>(); }
        }

        public TeakBytecode PauseForkRoutine
        {
            get { return _pauseForkRoutine; }
        }

        public TeakBytecode ResumeForkRoutine
        {
            get { return _resumeForkRoutine; }
        }
        
        /// <summary>
        /// Replaces the whole assembly set. Cached symbols and bytecode came from the previous set,
        /// so they are dropped before the global tables are rebuilt.
        /// </summary>
        public void Reinitialize(params TeakAssembly[] assemblies)
        {
            _assemblyList.Clear();
            _assemblyLookup.Clear();
            
            foreach(var assembly in assemblies)
            {
                // Assembly names must be unique across the set passed in; a repeated name fails
                // this assertion.
                Assert.That(!_assemblyLookup.ContainsKey(assembly.AssemblyName), 
                    "assembly name '" + assembly.AssemblyName + "' already loaded");

                _assemblyList.Add(assembly);
                _assemblyLookup.Add(assembly.AssemblyName, assembly);
            }

            _teakTypes.Clear();
            _arrayTypes.Clear();
            _lambdaTypes.Clear();
            _methodCache.Clear();
            _propertyGetterCache.Clear();
            _propertySetterCache.Clear();
            _staticInitializerCache.Clear();
            _instanceInitializerCache.Clear();

            UpdateGlobalSymbols();
        }

        private void AddGlobalType(SymbolInfo symbol)
        {
            _globalTypes.Add(symbol);
            // The indexer, not Add, so a repeated name overwrites the lookup entry instead of
            // throwing.
            _globalTypeLookup[symbol.Data.Name] = symbol;
        }

        private void AddGlobalMethod(SymbolInfo symbol)
        {
            _globalMethods.Add(symbol);
            _globalMethodLookup[symbol.Data.Name] = symbol;
        }

        private void AddGlobalProperty(SymbolInfo symbol)
        {
            _globalProperties.Add(symbol);
            _globalPropertyLookup[symbol.Data.Name] = symbol;
        }

        /// <summary>
        /// Rebuilds only the global lists and name tables and leaves the bytecode caches alone.
        /// Each symbol is sorted by its class: delegates, arrays and void count as types, and
        /// fields count as properties.
        /// </summary>
        public void UpdateGlobalSymbols()
        {
            _globalTypes.Clear();
            _globalMethods.Clear();
            _globalProperties.Clear();

            _globalTypeLookup.Clear();
            _globalMethodLookup.Clear();
            _globalPropertyLookup.Clear();

            foreach(var assembly in _assemblyList)
            {
                foreach(var data in assembly.EnumerateGlobalData())
                {
                    var symbol = SymbolInfo.Create(this, data);

                    switch(data.SymbolClass)
                    {
                        case (SymbolClasses.TeakType):
                        case (SymbolClasses.TeakDelegate):
                        case (SymbolClasses.ImportType):
                        case (SymbolClasses.ImportDelegate):
                        case (SymbolClasses.Array):
                        case (SymbolClasses.Void):
                            AddGlobalType(symbol);
                            break;

                        case (SymbolClasses.TeakMethod):
                        case (SymbolClasses.ImportMethod):
                            AddGlobalMethod(symbol);
                            break;

                        case (SymbolClasses.TeakProperty):
                        case (SymbolClasses.TeakField):
                        case (SymbolClasses.ImportProperty):
                            AddGlobalProperty(symbol);
                            break;

                        default:
                        {
                            // Any symbol class not listed above stops the rebuild with an
                            // exception.
                            throw Assert.CreateException("unhandled global reference");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the nested-member arrays are set to empty. The null type below also fills its
        /// open-type, interface and parameter arrays.
        /// </summary>
        private SymbolInfo CreateInvalidType()
        {
            var data = new SymbolData()
            {
                Name = "INVALID",
                Assembly = "RUNTIME",
                RuntimeLabel = "INVALID",

                SymbolClass = SymbolClasses.Invalid,

                NestedTypes = new SymbolReference[0],
                NestedProperties = new SymbolReference[0],
                NestedMethods = new SymbolReference[0],
                NestedIndexers = new SymbolReference[0],
            };

            return SymbolInfo.Create(this, data);
        }

        private SymbolInfo CreateNullType()
        {
            var data = new SymbolData()
            {
                Name = "NULL",
                Assembly = "RUNTIME",
                RuntimeLabel = "NULL",

                IsConst = true,
                SymbolClass = SymbolClasses.Null,

                OpenTypes = new SymbolData[0],
                InterfaceTypes = new SymbolReference[0],
                NestedTypes = new SymbolReference[0],
                NestedProperties = new SymbolReference[0],
                NestedMethods = new SymbolReference[0],
                NestedIndexers = new SymbolReference[0],

                ParameterNames = new string[0],
                ParameterTypes = new SymbolReference[0],
                ParameterAttributes = new TeakAttribute[0],
            };

            return SymbolInfo.Create(this, data);
        }

        /// <summary>
        /// Returns results lazily, walking assemblies in load order and skipping null slots in each
        /// symbol table.
        /// </summary>
        private IEnumerable<SymbolData> EnumerateData(SymbolClasses symbolClass)
        {
            foreach(var assembly in _assemblyList)
            {
                foreach(var data in assembly.SymbolTable)
                {
                    if(data != null &&
                        (symbolClass == data.SymbolClass))
                    {
                        yield return data;
                    }
                }
            }
        }

        /// <summary>
        /// The first request for a rank scans the symbol tables of all loaded assemblies.
        /// </summary>
        public SymbolInfo GetArrayType(int arrayRank)
        {
            SymbolInfo result;
            
            if(!_arrayTypes.TryGetValue(arrayRank, out result))
            {
                // Single throws if no loaded assembly declares an array of this rank, or if more
                // than one does, counted across all assemblies together.
                var data = EnumerateData(SymbolClasses.Array).Single(
                    cur => cur.ArrayRank == arrayRank);

                result = SymbolInfo.Create(this, data);
                _arrayTypes.Add(arrayRank, result);
            }

            return result;
        }

        /// <summary>
        /// An empty element type returns the open array type for the rank. Otherwise the element
        /// type is applied as its single template argument.
        /// </summary>
        public SymbolInfo GetArrayType(SymbolInfo elementType, int arrayRank)
        {
            var result = GetArrayType(arrayRank);

            if(!elementType.IsEmpty)
            {
                result = result.GetTemplateApplied(new SymbolInfo[] { elementType });
            }

            return result;
        }

        public SymbolInfo GetLambdaType(int lambdaRank)
        {
            SymbolInfo result;

            if(!_lambdaTypes.TryGetValue(lambdaRank, out result))
            {
                // Lambda rank is the template table length of the "$Lambda" delegate. For example,
                // two parameters plus a return type need rank 3. Single throws on zero or several
                // matches.
                var data = EnumerateData(SymbolClasses.TeakDelegate)
                    .Where(cur => cur.Name == "$Lambda")
                    .Single(cur => cur.TemplateTableLength == lambdaRank);

                result = SymbolInfo.Create(this, data);
                _lambdaTypes.Add(lambdaRank, result);
            }

            return result;
        }

        public SymbolInfo GetLambdaType(SymbolInfo[] templateTypes)
        {
            return GetLambdaType(templateTypes.Length).GetTemplateApplied(templateTypes);
        }

        /// <summary>
        /// Parameter types come first and the return type last. For example, (int, bool) returning
        /// string gives templates [int, bool, string], which selects the rank-3 lambda.
        /// </summary>
        public SymbolInfo GetLambdaType(SymbolInfo[] parameterTypes, SymbolInfo returnType)
        {
            SymbolInfo[] templateTypes = parameterTypes.Append(returnType).ToArray();
            return GetLambdaType(templateTypes);
        }

        public SymbolInfo GetTeakType<T>()
        {
            return GetTeakType(typeof(T));
        }

        /// <summary>
        /// On a cache miss, scans the global types in load order and takes the first import type
        /// that refers to the CLR type.
        /// </summary>
        public SymbolInfo GetTeakType(Type type)
        {
            SymbolInfo result;
            
            if(!_teakTypes.TryGetValue(type, out result))
            {
                foreach(var symbol in _globalTypes)
                {
                    if(symbol.IsImportType && symbol.RefersToType(type))
                    {
                        result = symbol;
                        _teakTypes.Add(type, symbol);
                        break;
                    }
                }
            }

            // When nothing matches, result keeps its default value, and this assertion fails.
            Assert.That(!result.IsEmpty, "failed to map system type to teak type");

            return result;
        }

        /// <summary>
        /// Without recursive, yields the assemblies that fromAssembly names directly, in the order
        /// it lists them. With recursive, walks breadth-first from fromAssembly, yielding it first
        /// and then each reachable assembly once.
        /// </summary>
        public IEnumerable<TeakAssembly> GetReferencedAssemblies(TeakAssembly fromAssembly, bool recursive = false, bool includeSelf = false)
        {
            if(includeSelf)
            {
                yield return fromAssembly;
            }

            if(recursive)
            {
                var visitedAssemblies = new HashSet<TeakAssembly>();
                var assemblyQueue = new Queue<TeakAssembly>();
                // The start assembly is marked visited before the loop, so a reference back to it
                // does not queue it again.
                visitedAssemblies.Add(fromAssembly);
                assemblyQueue.Enqueue(fromAssembly);

                while(assemblyQueue.Count > 0)
                {
                    var curAssembly = assemblyQueue.Dequeue();
                    yield return curAssembly;

                    foreach(var assemblyName in curAssembly.ReferencedAssemblyNames)
                    {
                        var nextAssembly = GetAssembly(assemblyName);
                        if(visitedAssemblies.Add(nextAssembly))
                        {
                            assemblyQueue.Enqueue(nextAssembly);
                        }
                    }
                }
            }
            else
            {
                foreach(var assemblyName in fromAssembly.ReferencedAssemblyNames)
                {
                    yield return GetAssembly(assemblyName);
                }
            }
        }

        public TeakAssembly GetAssembly(SymbolInfo info)
        {
            return GetAssembly(info.Data.Assembly);
        }

        public TeakAssembly GetAssembly(string assemblyName)
        {
            // LookupData treats a null result as an assembly that is not loaded.
            return _assemblyLookup.TryGetValue(assemblyName);
        }

        /// <summary>
        /// Resolves an index in one of three ways: the INVALID and NULL sentinels under RUNTIME, a
        /// refusal for the "#" assembly, or the label in a loaded assembly. A missing assembly,
        /// missing label or unknown RUNTIME label throws.
        /// </summary>
        public SymbolData LookupData(SymbolIndex index)
        {
            if(index.Assembly == "RUNTIME")
            {
                if(index.Label == "INVALID")
                {
                    return _invalidType.Data;
                }
                else if(index.Label == "NULL")
                {
                    return _nullType.Data;
                }
                else
                {
                    throw Assert.CreateException("invalid runtime identifier");
                }
            }
            else if(index.Assembly == "#")
            {
                throw Assert.CreateException("can't resolve an open type via LookupData");
            }
            else
            {
                var assembly = GetAssembly(index.Assembly);

                if(assembly == null)
                {
                    throw Assert.CreateException(
                        "assembly \"" + index.Assembly + "\" not loaded");
                }

                var result = assembly.LookupData(index.Label);

                if(result == null)
                {
                    throw Assert.CreateException(
                        "symbol \"" + index.Label + "\" not found in assembly \"" + index.Assembly + "\"");
                }

                return result;
            }
        }

        public SymbolInfo LookupSymbol(SymbolReference reference)
        {
            return SymbolEncoder.Decode(this, reference, null);
        }

        /// <summary>
        /// Same routing as LookupData, but it returns false where LookupData throws. An index in
        /// the "#" assembly still throws here.
        /// </summary>
        public bool TryLookupData(SymbolIndex index, out SymbolData data)
        {
            if(index.Assembly == "RUNTIME")
            {
                if(index.Label == "INVALID")
                {
                    data = _invalidType.Data;
                    return true;
                }
                else if(index.Label == "NULL")
                {
                    data = _nullType.Data;
                    return true;
                }
                else
                {
                    data = null;
                    return false;
                }
            }
            else if(index.Assembly == "#")
            {
                throw Assert.CreateException("can't resolve an open type via LookupData");
            }
            else
            {
                var assembly = GetAssembly(index.Assembly);

                if(assembly == null)
                {
                    data = null;
                    return false;
                }
                
                var result = assembly.LookupData(index.Label);

                if(result == null)
                {
                    data = null;
                    return false;
                }

                data = result;
                return true;
            }
        }

        public bool TryLookupSymbol(SymbolReference reference, out SymbolInfo symbol)
        {
            // The empty reference returns false without calling the decoder.
            if(reference == SymbolReference.Empty)
            {
                symbol = SymbolInfo.Empty;
                return false;
            }

            var result = SymbolEncoder.TryDecode(this, reference, null);

            if(result == null)
            {
                symbol = SymbolInfo.Empty;
                return false;
            }

            // The decoder's result is non-null at this point, so the cast cannot fail.
            symbol = (SymbolInfo)result;
            return true;
        }

        public bool TryLookupGlobalTypeByName(string name, out SymbolInfo symbol)
        {
            // Dictionary throws on a null key, so a null name is answered as not found before the
            // lookup.
            if(name == null)
            {
                symbol = SymbolInfo.Empty;
                return false;
            }

            return _globalTypeLookup.TryGetValue(name, out symbol);
        }

        public bool TryLookupGlobalMethodByName(string name, out SymbolInfo symbol)
        {
            if(name == null)
            {
                symbol = SymbolInfo.Empty;
                return false;
            }

            return _globalMethodLookup.TryGetValue(name, out symbol);
        }

        public bool TryLookupGlobalPropertyByName(string name, out SymbolInfo symbol)
        {
            if(name == null)
            {
                symbol = SymbolInfo.Empty;
                return false;
            }

            return _globalPropertyLookup.TryGetValue(name, out symbol);
        }

        /// <summary>
        /// Matches only when the counts are equal and each parameter's type is exactly the required
        /// type. A subclass or other assignable type does not match.
        /// </summary>
        private static bool IsParameterListMatch(System.Reflection.ParameterInfo[] parameters, Type[] requiredTypes)
        {
            if(requiredTypes.Length != parameters.Length)
            {
                return false;
            }

            for(int i = 0; i < parameters.Length; i++)
            {
                if(parameters[i].ParameterType != requiredTypes[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Installs invoker bytecode built from the given syntax. A null syntax caches null, and
        /// GetMethodInvoker then reports no invoker.
        /// </summary>
        public bool SetMethodInvoker(SymbolInfo symbol, TeakSyntax syntax)
        {
            var success = true;
            symbol.CompilerBuildSyntax();

            if(syntax != null)
            {
                int? oldOpCount;
                TeakBytecode newBytecode;
                // A cached null counts as absent, so a new bytecode object is created and cached.
                if(!_methodCache.TryGetValue(symbol, out newBytecode) || newBytecode == null)
                {
                    oldOpCount = null;
                    newBytecode = new TeakBytecode(this, symbol, string.Format("invoke {0}", symbol));
                    _methodCache[symbol] = newBytecode;
                }
                else
                {
                    // The old code is regenerated inside the same object, so anyone holding it
                    // sees the new code. The old op count is kept to compare against afterwards.
                    oldOpCount = newBytecode.Operations.Count;
                }

                newBytecode.BeginCodegen();
                syntax.BuildEnter(newBytecode);
                syntax.BuildGet(newBytecode);
                syntax.BuildExit(newBytecode);
                newBytecode.CompleteCodegen();

                // For example, if the old code had 12 ops and the new code has 14, an error is
                // logged and false is returned. The new code stays installed either way.
                if(oldOpCount != null && oldOpCount != newBytecode.Operations.Count)
                {
                    Log.Error(string.Format("replacement bytecode for {0} has a different number of operations than the original bytecode", symbol));
                    success = false;
                }
            }
            else
            {
                _methodCache[symbol] = null;
            }

            return success;
        }

        public TeakBytecode GetMethodInvoker(SymbolInfo symbol)
        {
            TeakBytecode result;
            // Each symbol is built at most once: a null from the cache also counts as a hit and is
            // returned as is.
            if(!_methodCache.TryGetValue(symbol, out result))
            {
                symbol.CompilerBuildSyntax();

                if(symbol.Data.CallEntrypoint != null)
                {
                    result = new TeakBytecode(this, symbol, string.Format("invoke {0}", symbol));
                    // The bytecode is cached before its code is generated. Any request for the
                    // same symbol made during generation therefore gets this same object instead
                    // of starting a second build.
                    _methodCache.Add(symbol, result);

                    result.BeginCodegen();
                    symbol.Data.CallEntrypoint.BuildEnter(result);
                    symbol.Data.CallEntrypoint.BuildGet(result);
                    symbol.Data.CallEntrypoint.BuildExit(result);
                    result.CompleteCodegen();
                }
                else
                {
                    _methodCache.Add(symbol, null);
                }
            }

            return result;
        }

        public TeakBytecode GetPropertySetter(SymbolInfo symbol)
        {
            TeakBytecode result;
            if(!_propertySetterCache.TryGetValue(symbol, out result))
            {
                symbol.CompilerBuildSyntax();

                if(symbol.Data.SetterEntrypoint != null)
                {
                    // Accessor bytecode belongs to the declaring type of the property. Invokers
                    // and initializers belong to the symbol itself.
                    result = new TeakBytecode(this, symbol.GetDeclaringType(), string.Format("set {0}", symbol));
                    _propertySetterCache.Add(symbol, result);

                    result.BeginCodegen();
                    symbol.Data.SetterEntrypoint.BuildEnter(result);
                    symbol.Data.SetterEntrypoint.BuildGet(result);
                    symbol.Data.SetterEntrypoint.BuildExit(result);
                    result.CompleteCodegen();
                }
                else
                {
                    _propertySetterCache.Add(symbol, null);
                }
            }

            return result;
        }

        public TeakBytecode GetPropertyGetter(SymbolInfo symbol)
        {
            TeakBytecode result;
            if(!_propertyGetterCache.TryGetValue(symbol, out result))
            {
                symbol.CompilerBuildSyntax();

                if(symbol.Data.GetterEntrypoint != null)
                {
                    result = new TeakBytecode(this, symbol.GetDeclaringType(), string.Format("get {0}", symbol));
                    _propertyGetterCache.Add(symbol, result);

                    result.BeginCodegen();
                    symbol.Data.GetterEntrypoint.BuildEnter(result);
                    symbol.Data.GetterEntrypoint.BuildGet(result);
                    symbol.Data.GetterEntrypoint.BuildExit(result);
                    result.CompleteCodegen();
                }
                else
                {
                    _propertyGetterCache.Add(symbol, null);
                }
            }

            return result;
        }

        public TeakBytecode GetStaticInitializer(SymbolInfo symbol)
        {
            TeakBytecode result;
            if(!_staticInitializerCache.TryGetValue(symbol, out result))
            {
                symbol.CompilerBuildSyntax();

                if(symbol.Data.StaticInitializer != null)
                {
                    result = new TeakBytecode(this, symbol, string.Format("static initialize {0}", symbol));
                    _staticInitializerCache.Add(symbol, result);

                    result.BeginCodegen();
                    symbol.Data.StaticInitializer.BuildEnter(result);
                    symbol.Data.StaticInitializer.BuildGet(result);
                    symbol.Data.StaticInitializer.BuildExit(result);
                    // An explicit Return is added after the exit code. Invoker and accessor
                    // bytecode gets no such op here.
                    result.EmitOp(vm => { vm.Return(); });
                    result.CompleteCodegen();
                }
                else
                {
                    _staticInitializerCache.Add(symbol, null);
                }
            }

            return result;
        }

        public TeakBytecode GetInstanceInitializer(SymbolInfo symbol)
        {
            TeakBytecode result;
            if(!_instanceInitializerCache.TryGetValue(symbol, out result))
            {
                symbol.CompilerBuildSyntax();

                if(symbol.Data.InstanceInitializer != null)
                {
                    result = new TeakBytecode(this, symbol, string.Format("instance initialize {0}", symbol));
                    _instanceInitializerCache.Add(symbol, result);

                    result.BeginCodegen();
                    symbol.Data.InstanceInitializer.BuildEnter(result);
                    symbol.Data.InstanceInitializer.BuildGet(result);
                    symbol.Data.InstanceInitializer.BuildExit(result);
                    result.EmitOp(vm => { vm.Return(); });
                    result.CompleteCodegen();
                }
                else
                {
                    _instanceInitializerCache.Add(symbol, null);
                }
            }

            return result;
        }

        public TeakDelegate CreateDelegateInstance(object target, SymbolReference method)
        {
            // Value throws when the reference does not decode, instead of passing an empty method
            // on.
            var methodInstance = SymbolEncoder.TryDecode(this, method, null).Value;
            return CreateDelegateInstance(target, methodInstance);
        }

        public TeakDelegate CreateDelegateInstance(object target, SymbolInfo method)
        {
            var delegateSyntax = method.GetRuntimeSyntax(this);
            return new TeakDelegate(target, method, delegateSyntax);
        }

        /// <summary>
        /// Builds bytecode that runs the static initializers of all global types and properties
        /// </summary>
        public TeakBytecode GetGlobalStaticInitializer()
        {
            // Built anew on each call and never cached. Types are handled before properties, and
            // each type's initializer call comes before those of its nested types.
            var result = new TeakBytecode(this, SymbolInfo.Empty, "global static initialize");
            result.BeginCodegen();
            
            foreach(var type in _globalTypes)
            {
                BuildGlobalStaticInitializer(result, type);
            }

            foreach(var prop in _globalProperties)
            {
                BuildGlobalStaticInitializer(result, prop);
            }

            result.EmitOp(vm => { vm.Return(); });
            result.CompleteCodegen();
            return result;
        }

        /// <summary>
        /// Adds a call only for symbols that have a static initializer, then recurses into nested
        /// types. Nested types are visited only when the symbol is a type.
        /// </summary>
        private void BuildGlobalStaticInitializer(TeakBytecode bytecode, SymbolInfo typeSymbol)
        {
            var staticInitializer = GetStaticInitializer(typeSymbol);

            if(staticInitializer != null)
            {
                // The lambda captures the initializer bytecode that GetStaticInitializer has
                // already built.
                bytecode.EmitOp(vm => { vm.CallImmediate(staticInitializer); });
            }

            if(typeSymbol.IsType)
            {
                foreach(var nestedType in typeSymbol.GetNestedTypes())
                {
                    BuildGlobalStaticInitializer(bytecode, nestedType);
                }
            }
        }

        /// <summary>
        /// Each routine has two ops: a start op pushes the first frame index to check, and an
        /// advance op pops it and searches from there. On a match, the advance op pushes the next
        /// index and calls the procedure, so a later run of the advance op picks up where the
        /// search stopped.
        /// </summary>
        private static class ForkRoutines
        {
            public static TeakBytecode CreatePauseRoutine(TeakRuntime runtime)
            {
                var result = new TeakBytecode(runtime, SymbolInfo.Empty, "pause fork routine");
                result.BeginCodegen();

                result.EmitOp(OpStartPauseRoutine);
                result.EmitOp(OpAdvancePauseRoutine);

                result.CompleteCodegen();
                return result;
            }

            private static void OpStartPauseRoutine(TeakVm vm)
            {
                // The pause search starts at frame 1 and moves up, so frame 0 is never checked for
                // an exit procedure.
                int index = 1;
                vm.Push(index);
            }

            private static void OpAdvancePauseRoutine(TeakVm vm)
            {
                int frameIndex = vm.PopSingle<int>();

                // Search the call stack until we find an exit routine
                for(; frameIndex < vm.CallDepth; frameIndex++)
                {
                    var frame = vm.GetFrame(frameIndex);
                    var exitLabel = frame.Bytecode.GetExitProcedureLabel(frame.CurrentOp);
                    if(exitLabel != null)
                    {
                        // The next index is pushed for the following step. The routine's own frame
                        // is sent back to its current op so that the advance op runs again once
                        // the exit procedure returns.
                        vm.Push(frameIndex + 1);
                        vm.Goto(vm.TopFrame.CurrentOp);
                        vm.CallImmediate(frame.Bytecode, frame, exitLabel.Address);
                        return;
                    }
                }

                // Nothing left to do, suspend execution
                vm.Return();
                // With no exit procedures left, the routine returns and the VM waits for the next
                // tick, with the fork marked Paused.
                vm.State = TeakVm.States.NextTick;
                vm.Fork.SignalStateChange(TeakFork.States.Paused);
            }

            public static TeakBytecode CreateResumeRoutine(TeakRuntime runtime)
            {
                var result = new TeakBytecode(runtime, SymbolInfo.Empty, "resume fork routine");
                result.BeginCodegen();

                result.EmitOp(OpStartResumeRoutine);
                result.EmitOp(OpAdvanceResumeRoutine);

                result.CompleteCodegen();
                return result;
            }

            private static void OpStartResumeRoutine(TeakVm vm)
            {
                // The resume search starts at the highest frame index and moves down to frame 1,
                // the reverse of the pause order. For example, with CallDepth 4 it checks frames
                // 3, 2 and 1.
                int index = vm.CallDepth - 1;
                vm.Push(index);
            }

            private static void OpAdvanceResumeRoutine(TeakVm vm)
            {
                int frameIndex = vm.PopSingle<int>();

                // Search down the call stack until we find an entry routine
                for(; frameIndex > 0; frameIndex--)
                {
                    var frame = vm.GetFrame(frameIndex);
                    var enterLabel = frame.Bytecode.GetEnterProcedureLabel(frame.CurrentOp);
                    if(enterLabel != null)
                    {
                        // Same pattern as pausing: push the next lower index, rewind this
                        // routine's own op, and call the frame's entry procedure.
                        vm.Push(frameIndex - 1);
                        vm.Goto(vm.TopFrame.CurrentOp);
                        vm.CallImmediate(frame.Bytecode, frame, enterLabel.Address);
                        return;
                    }
                }

                // Nothing left to do, resume execution
                vm.Return();
                // Unlike pausing, the VM state is not changed here; only the fork is marked
                // Running.
                vm.Fork.SignalStateChange(TeakFork.States.Running);
            }
        }
    }
}
