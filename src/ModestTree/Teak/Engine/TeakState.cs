/*
 * Records an object graph into one TeakStateBuffer per object, then replays those records into the
 * same objects, and a single save can be replayed many times. BeginSave returns the previous
 * buffers to a pool and starts numbering at 1. SaveObject or TeakStateBuffer.WriteInstance give
 * each reachable object one buffer, and a serializer found through the Binding list writes that
 * object's data. After CompleteSave, BeginRestore, RestoreObject and CompleteRestore can repeat as
 * often as needed. _included lets each pass visit a buffer at most once, and _mode enforces the
 * call order through assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenject;

namespace ModestTree.Teak.Engine
{
    public class TeakState
    {
        /// <summary>
        /// GetSerializer searches these in list order, and the first binding whose contract matches
        /// wins.
        /// </summary>
        readonly List<Binding> _bindings;

        public TeakState(
            List<Binding> bindings)
        {
            _bindings = bindings;
        }

        public object Tag { get; set; }

        /// <summary>
        /// Starts at Clear. BeginSave accepts Clear or Saved, while BeginRestore accepts only
        /// Saved, so a save and a restore never overlap.
        /// </summary>
        Modes _mode;

        /// <summary>
        /// Indices are handed out in increasing order, so each Add goes at the end and Values[i]
        /// follows creation order.
        /// </summary>
        readonly SortedList<int, TeakStateBuffer> _items
            = new SortedList<int, TeakStateBuffer>();

        /// <summary>
        /// Dictionary compares keys with Equals and GetHashCode, so two distinct objects that
        /// compare equal share one buffer.
        /// </summary>
        readonly Dictionary<object, TeakStateBuffer> _lookup
            = new Dictionary<object, TeakStateBuffer>();

        readonly HashSet<TeakStateBuffer> _included
            = new HashSet<TeakStateBuffer>();

        /// <summary>
        /// Buffers released by BeginSave; GetBuffer takes from here before it allocates a new one.
        /// </summary>
        readonly Stack<TeakStateBuffer> _pool
            = new Stack<TeakStateBuffer>();

        public int ObjectCount
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// Sums LengthBytes over every buffer of the last save and counts the buffers that went
        /// through a serializer. Both totals are zero when nothing has been saved.
        /// </summary>
        public void GetMetrics(
            out int stateLength,
            out int numSerialized)
        {
            stateLength = 0;
            numSerialized = 0;

            for (int i = 0; i < _items.Count; ++i)
            {
                stateLength += _items.Values[i].LengthBytes;

                if (_items.Values[i].IsSerialized)
                    numSerialized += 1;
            }
        }

        /// <summary>
        /// BeginSave never clears this cache, so a serializer created in one save is reused by
        /// later saves and restores.
        /// </summary>
        readonly Dictionary<Type, ITeakStateSerializer> _serializers
            = new Dictionary<Type, ITeakStateSerializer>();

        readonly HashSet<Type> _allSerializedTypes
            = new HashSet<Type>();

        readonly HashSet<Type> _allUnserializedTypes
            = new HashSet<Type>();

        /// <summary>
        /// BeginSave sets this to 1, which leaves index 0 free for the null that WriteInstance and
        /// WriteImmutable write.
        /// </summary>
        int _freeStateIndex = -1;

        /// <summary>
        /// Lists only types resolved from the bindings since the last BeginSave. A type already in
        /// _serializers returns early from GetSerializer and is not added again.
        /// </summary>
        public Type[] GetSerializedTypes()
        {
            return _allSerializedTypes.ToArray();
        }

        public Type[] GetUnserializedTypes()
        {
            return _allUnserializedTypes.ToArray();
        }

        public void BeginSave()
        {
            Assert.That(_mode == Modes.Clear || _mode == Modes.Saved,
                "previous State operation not completed");

            _mode = Modes.Saving;

            // Each old buffer is detached from its object before pooling, so the pool keeps no
            // references to objects from the previous save.
            for (int i = 0; i < _items.Count; ++i)
            {
                var buffer = _items.Values[i];

                buffer.StateIndex = -1;
                buffer.SavedInstance = null;

                _pool.Push(buffer);
            }

            _items.Clear();
            _lookup.Clear();
            _included.Clear();
            _allSerializedTypes.Clear();
            _allUnserializedTypes.Clear();

            _freeStateIndex = 1;
        }

        public void CompleteSave()
        {
            Assert.That(_mode == Modes.Saving,
                "State is not currently saving");
            _mode = Modes.Saved;
        }

        public void BeginRestore()
        {
            Assert.That(_mode == Modes.Saved,
                "State has not been saved");

            _mode = Modes.Restoring;
            // Only the visited set resets, and the buffers keep their written data, so the same
            // save can be restored again.
            _included.Clear();
        }

        public void CompleteRestore()
        {
            Assert.That(_mode == Modes.Restoring,
                "State has not been saved");

            _mode = Modes.Saved;
        }

        public ITeakStateSerializer GetSerializer(Type type)
        {
            ITeakStateSerializer serializer;

            // Only successful matches are cached, so a type with no binding rescans every binding
            // on each call.
            if (_serializers.TryGetValue(type, out serializer))
                return serializer;

            foreach (var binding in _bindings)
            {
                bool isMatch;

                // An exact binding matches only its own contract type. Any other binding also
                // matches every type assignable to it, for example every class that implements an
                // interface contract.
                if (binding.IsExactContractMatch)
                {
                    isMatch = binding.ContractType == type;
                }
                else
                {
                    isMatch = binding.ContractType.IsAssignableFrom(type);
                }

                if (isMatch == false)
                    continue;

                var serializerType = binding.SerializerType;

                // An open generic serializer is closed over the requested type: a serializer type
                // S<> asked for type T becomes S<T>.
                if (binding.IsGenericSerializer)
                {
                    serializerType = serializerType.MakeGenericType(type);
                }

                var result = (ITeakStateSerializer)
                    binding.Container.Instantiate(serializerType);

                _serializers.Add(type, result);
                _allSerializedTypes.Add(type);

                return result;
            }

            _allUnserializedTypes.Add(type);

            // Indicate that we should store the type directly
            return null;
        }

        /// <summary>
        /// The SortedList indexer throws KeyNotFoundException for an index not issued in the
        /// current save.
        /// </summary>
        public TeakStateBuffer LookupBuffer(int index)
        {
            return _items[index];
        }

        /// <summary>
        /// Returns the existing buffer for an object; with createMissing false it returns null when
        /// there is none. Otherwise it takes a pooled or new buffer, resets every flag and
        /// position, and registers it under the next index. For example, the third new object after
        /// BeginSave gets index 3.
        /// </summary>
        public TeakStateBuffer GetBuffer(
            object value, bool createMissing = true)
        {
            TeakStateBuffer result;

            if (_lookup.TryGetValue(value, out result)
                || !createMissing)
            {
                return result;
            }

            if (_pool.Count > 0)
            {
                result = _pool.Pop();
            }
            else
            {
                result = new TeakStateBuffer();
            }

            result.State = this;
            result.StateIndex = _freeStateIndex;
            result.SavedInstance = value;
            // The serializer is later chosen by this runtime type, not by the declared type.
            result.SavedInstanceType = value.GetType();

            result.IsSaveStarted = false;
            result.IsSaveComplete = false;
            result.IsSerialized = false;
            result.Position = 0;
            result.LengthBytes = 0;

            _lookup.Add(value, result);
            _items.Add(_freeStateIndex, result);

            _freeStateIndex += 1;

            return result;
        }

        public void SaveObject(object instance)
        {
            Assert.That(_mode == Modes.Saving,
                "State is not currently saving");

            var buffer = GetBuffer(instance);

            SaveBuffer(buffer);
        }

        public void RestoreObject(object instance)
        {
            Assert.That(_mode == Modes.Restoring,
                "State is not currently restoring");

            // Restore never creates buffers, so only objects recorded in the save can be restored.
            var buffer = GetBuffer(instance, createMissing: false);
            Assert.That(buffer != null, "Instance does not exist in the state");

            RestoreBuffer(buffer);
        }

        public void SaveBuffer(TeakStateBuffer buffer)
        {
            Assert.That(_mode == Modes.Saving,
                "State is not currently saving");

            // If this returns false the object was already done
            if (_included.Add(buffer))
            {
                Assert.That(!buffer.IsSaveStarted,
                    "State already writing");

                buffer.IsSaveStarted = true;
                buffer.LengthBits = 0;

                var serializer = GetSerializer(buffer.SavedInstanceType);

                // When a type has no serializer, nothing is written, and SavedInstance only keeps
                // the object by reference.
                if (serializer != null)
                {
                    buffer.IsSerialized = true;
                    // SavedInstance is passed by ref, so the serializer may replace the stored
                    // instance.
                    serializer.WriteState(ref buffer.SavedInstance, buffer);
                }

                // Save out the state end position for the next reader, to 
                // validate the corresponding object read all the bits
                // that it wrote to the buffer
                buffer.StateEndPosition = buffer.LengthBits;

                buffer.IsSaveComplete = true;
            }
        }

        public void RestoreBuffer(TeakStateBuffer buffer)
        {
            Assert.That(_mode == Modes.Restoring,
                "State is not currently restoring");

            Assert.That(buffer != null && buffer.IsSaveComplete,
                "failed to restore unsaved object");

            // If this returns false the object was already done
            if (!_included.Add(buffer))
                return;

            if (!buffer.IsSerialized)
            {
                // This type is not serialized so we had no state to write
                return;
            }

            Assert.That(buffer.IsSaveComplete, "State not written");

            // Reset read stride, leaving data in place
            buffer.Position = 0;

            var serializer = GetSerializer(buffer.SavedInstanceType);

            if (serializer != null)
            {
                serializer.ReadState(ref buffer.SavedInstance, buffer);
            }

            // The subclass should have read exactly the same number
            // of fields that it wrote
            if (buffer.Position != buffer.StateEndPosition)
            {
                throw Assert.CreateException(
                    "number of bits read from state does not match number of bits written to state\n"
                    + "type stored in buffer: " + buffer.SavedInstanceType.FullName);
            }
        }

        /// <summary>
        /// One rule: a contract type, the serializer type to build for it, and the container that
        /// builds it.
        /// </summary>
        public class Binding
        {
            public DiContainer Container;
            public Type ContractType;
            public Type SerializerType;
            public bool IsExactContractMatch;
            public bool IsGenericSerializer;
        }

        public class Factory : PlaceholderFactory<TeakState>
        {
        }

        /// <summary>
        /// A save moves Clear, then Saving, then Saved. Each restore moves from Saved to Restoring
        /// and back to Saved.
        /// </summary>
        enum Modes
        {
            Clear,
            Saving,
            Restoring,
            Saved,
        }
    }
}
