/*
 * A script object held as a type symbol plus a flat array of field values indexed by slot.
 * SetTeakType must run before any field access, because it sizes the array to the type's total
 * field count and keeps existing values that fit.
 */
using System;

namespace ModestTree.Teak.Engine
{
    public class TeakObject : ITeakObject
    {
        SymbolInfo _scriptType;
        Object[] _fields;

        public SymbolInfo GetTeakType()
        {
            return _scriptType;
        }

        [TeakIgnore]
        public void SetTeakType(TeakRuntime runtime, SymbolInfo type)
        {
            _scriptType = type;
            Array.Resize(ref _fields, type.TotalFieldsCount);
        }

        [TeakIgnore]
        public Object GetTeakField(Int32 index)
        {
            return _fields[index];
        }

        [TeakIgnore]
        public void SetTeakField(Int32 index, Object value)
        {
            _fields[index] = value;
        }
    }
}
