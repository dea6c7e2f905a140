/*
 * Holds one compiled assembly: its symbol table, references to other assemblies, assets and
 * globals, per-symbol reference sources, and compiler messages. A builder uses the public
 * constructor, adds each symbol with AddSymbolData, and indexes it by runtime label with
 * RegisterSymbolData. FinalizeAssembly then closes it and asserts that the registration count
 * matches the symbol count. After that every mutator asserts. The deserializer uses the private
 * constructor, which produces an already finalized instance and rebuilds the label lookup from the
 * symbol list. Global references hold runtime labels that EnumerateGlobalData and FixTypeName
 * resolve through that lookup.
 */
using System;
using System.Collections.Generic;
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class TeakAssembly
    {
        readonly string _assemblyName;
        readonly List<SymbolData> _symbolList;
        /// <summary>
        /// Keyed by RuntimeLabel; a later symbol with the same label replaces the earlier entry.
        /// </summary>
        readonly Dictionary<string, SymbolData> _symbolLookup;

        readonly List<string> _assemblyReferences;
        readonly List<Guid> _assetReferences;
        readonly HashSet<string> _globalReferences;
        readonly List<TeakMessage> _messages;

        readonly Dictionary<SymbolReference, ISource[]> _symbolReferences;

        /// <summary>
        /// Once true, every mutator's assert fails; instances built by deserialization start out
        /// true.
        /// </summary>
        bool _isFinalized;
        /// <summary>
        /// Counts registrations that have a non-empty label, duplicates included. For the finalize
        /// check to pass, every added symbol must be registered exactly once with a non-empty
        /// label, e.g. three added and three registered gives 3 == 3.
        /// </summary>
        int _registeredCount;

        public TeakAssembly(string assemblyName)
        {
            Assert.IsNotNull(assemblyName);

            _assemblyName = assemblyName;

            _symbolList = new List<SymbolData>();
            _symbolLookup = new Dictionary<string, SymbolData>();

            _globalReferences = new HashSet<string>();
            _assemblyReferences = new List<string>();
            _assetReferences = new List<Guid>();
            _messages = new List<TeakMessage>();

            _symbolReferences = new Dictionary<SymbolReference, ISource[]>();
        }

        /// <summary>
        /// The lists and collections passed in are stored as they are; the constructor does not
        /// copy them.
        /// </summary>
        TeakAssembly(
            string assemblyName,
            List<string> assemblyReferences, 
            List<Guid> assetReferences, 
            HashSet<string> globalReferences,
            Dictionary<SymbolReference, ISource[]> symbolReferences,
            List<TeakMessage> messages,
            List<SymbolData> symbols)
        {
            Assert.IsNotNull(assemblyName);
            Assert.IsNotNull(assemblyReferences);
            Assert.IsNotNull(assetReferences);
            Assert.IsNotNull(symbols);
            Assert.IsNotNull(globalReferences);
            Assert.IsNotNull(symbolReferences);
            Assert.IsNotNull(messages);

            _assemblyName = assemblyName;

            _assemblyReferences = assemblyReferences;
            _assetReferences = assetReferences;
            _symbolList = symbols;

            _globalReferences = globalReferences;
            _symbolReferences = symbolReferences;
            _messages = messages;

            _isFinalized = true;
            _symbolLookup = new Dictionary<string, SymbolData>();
            foreach (var symbol in _symbolList)
            {
                // Symbols with a null or empty label stay in the symbol list but cannot be looked
                // up.
                if (!string.IsNullOrEmpty(symbol.RuntimeLabel))
                {
                    _symbolLookup[symbol.RuntimeLabel] = symbol;
                }
            }
        }

        public string AssemblyName
        {
            get { return _assemblyName; }
        }

        /// <summary>
        /// Lists of all of the assets that this assembly references
        /// </summary>
        public IReadOnlyList<Guid> AssetReferences
        {
            get { return _assetReferences; }
        }

        /// <summary>
        /// References to symbols, dynamically typed code may not know what it is
        /// referencing at compile time.
        /// </summary>
        public IReadOnlyDictionary<SymbolReference, ISource[]> SymbolReferences
        {
            get { return _symbolReferences; }
        }

        /// <summary>
        /// Messages generated during compilation
        /// </summary>
        public void SetMessages(IEnumerable<TeakMessage> messages)
        {
            Assert.That(!_isFinalized, "teak assembly already finalized");

            // This replaces the contents but keeps the same list instance, so views taken earlier
            // through Messages see the new contents.
            _messages.Clear();
            _messages.AddRange(messages);
        }

        public void SetSymbolReferences(
            Dictionary<SymbolReference, ISource[]> symbolReferences)
        {
            Assert.That(!_isFinalized, "teak assembly already finalized");

            // Existing entries are dropped first, so the result holds only the entries passed in.
            _symbolReferences.Clear();
            _symbolReferences.AddRange(symbolReferences);
        }

        /// <summary>
        /// Lists the names of the assemblies that this assembly references
        /// </summary>
        public IReadOnlyList<string> ReferencedAssemblyNames
        {
            get { return _assemblyReferences; }
        }

        public IReadOnlyList<TeakMessage> Messages
        {
            get { return _messages; }
        }

        /// <summary>
        /// Enumerate the global data symbols in this assembly
        /// </summary>
        public IEnumerable<SymbolData> EnumerateGlobalData()
        {
            // The method is lazy, so the lookups run only during enumeration. A global label that
            // was never registered makes the Dictionary indexer throw KeyNotFoundException.
            foreach (var name in _globalReferences)
            {
                yield return _symbolLookup[name];
            }
        }

        /// <summary>
        /// Add a new symbol to the assembly
        /// </summary>
        public void AddSymbolData(SymbolData newSymbol)
        {
            Assert.That(!_isFinalized, "teak assembly already finalized");
            // Adding does not index the symbol; RegisterSymbolData has to be called for it as
            // well.
            _symbolList.Add(newSymbol);
        }

        /// <summary>
        /// Register a new symbol with the assembly table
        /// </summary>
        public void RegisterSymbolData(SymbolData newSymbol)
        {
            Assert.That(!_isFinalized, "teak assembly already finalized");
            Assert.That(newSymbol.Assembly == _assemblyName,
                "symbol comes from an invalid assembly");

            Assert.That(newSymbol.RuntimeLabel != null,
                    "symbol runtime label not defined");

            // An empty label passes the null assert above but is neither indexed nor counted.
            if (!string.IsNullOrEmpty(newSymbol.RuntimeLabel))
            {
                _symbolLookup[newSymbol.RuntimeLabel] = newSymbol;
                _registeredCount++;
            }
        }

        public void AddAssetReference(Guid reference)
        {
            Assert.That(!_isFinalized, "teak assembly already finalized");
            _assetReferences.Add(reference);
        }

        public void AddGlobalReference(string reference)
        {
            Assert.That(!_isFinalized, "teak assembly already finalized");
            // The set ignores a duplicate global reference, unlike the asset and assembly lists.
            _globalReferences.Add(reference);
        }

        public void AddAssemblyReference(string assemblyName)
        {
            Assert.That(!_isFinalized, "teak assembly already finalized");
            // This is a list, so the same assembly name can be added more than once.
            _assemblyReferences.Add(assemblyName);
        }

        public void FinalizeAssembly()
        {
            _isFinalized = true;
            // The check runs only here, so a mismatch between registrations and added symbols
            // surfaces at finalize time.
            Assert.That(_registeredCount == _symbolList.Count,
                "symbol data not registered");
        }

        public int SymbolCount
        {
            get { return _symbolList.Count; }
        }

        /// <summary>
        /// List of the symbols contained in the assembly file
        /// </summary>
        public IReadOnlyList<SymbolData> SymbolTable
        {
            get { return _symbolList; }
        }

        /// <summary>
        /// Lookup a symbol by its runtime label
        /// </summary>
        /// <param name='label'>
        /// Runtime label of the symbol.
        /// </param>
        public SymbolData LookupData(string label)
        {
            return _symbolLookup.TryGetValue(label);
        }

        /// <summary>
        /// Matches the name case-insensitively against each global symbol's Name and returns that
        /// symbol's stored spelling, e.g. "player" returns "Player". A name with no match comes
        /// back unchanged. If several globals differ only by case, the first one in set enumeration
        /// order wins.
        /// </summary>
        public string FixTypeName(string name)
        {
            foreach (var label in _globalReferences)
            {
                var symbol = LookupData(label);

                if (name.Equals(symbol.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return symbol.Name;
                }
            }
            return name;
        }

#region Serialization

        public class Serializer : Serializer<TeakAssembly>
        {
            public override TeakAssembly DeserializeConstructor(
                int version, ISerializationReader serializer)
            {
                // The instance returned is finalized, and its label lookup is rebuilt from the
                // symbol data read here.
                return new TeakAssembly(
                    serializer.Read<string>("AssemblyName", true),
                    serializer.Read<List<string>>("AssemblyReferences", true),
                    serializer.Read<List<Guid>>("AssetReferences", true),
                    serializer.Read<HashSet<string>>("GlobalReferences", true),
                    serializer.Read<Dictionary<SymbolReference, ISource[]>>("SymbolReferences", true),
                    serializer.Read<List<TeakMessage>>("Messages", true),
                    serializer.Read<List<SymbolData>>("SymbolData", true));
            }

            public override void SerializeConstructor(
                TeakAssembly value, ISerializationWriter serializer)
            {
                // Only the collections are written; the lookup and the registration count are not,
                // since the lookup is rebuilt on read.
                serializer.Write("AssemblyName", value._assemblyName);
                serializer.Write("AssemblyReferences", value._assemblyReferences);
                serializer.Write("AssetReferences", value._assetReferences);
                serializer.Write("GlobalReferences", value._globalReferences);
                serializer.Write("SymbolReferences", value._symbolReferences);
                serializer.Write("Messages", value._messages);
                serializer.Write("SymbolData", value._symbolList);
            }
        }
#endregion
    }
}
