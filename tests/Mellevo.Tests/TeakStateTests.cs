using System;
using System.Collections;
using System.Collections.Generic;
using ModestTree.Teak.Engine;
using ModestTree.Teak.Engine.StateSerializers;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class TeakStateTests
    {
        // The bindings TeakStateSerializationInstaller makes for these contracts.
        static TeakState CreateState(params (Type Contract, Type Serializer, bool Exact)[] serializers)
        {
            var container = new DiContainer();
            var bindings = new List<TeakState.Binding>();

            foreach (var (contract, serializer, exact) in serializers)
            {
                bindings.Add(new TeakState.Binding
                {
                    Container = container, ContractType = contract, SerializerType = serializer, IsExactContractMatch = exact,
                });
            }

            return new TeakState(bindings);
        }

        [Fact]
        public void ARestoredStateBringsBackTheSavedListAndItsValues()
        {
            var state = CreateState(
                (typeof(Vector3), typeof(Vector3StateSerializer), true),
                (typeof(IList), typeof(ListStateSerializer), false));
            var name = "door";
            var list = new List<object> { new Vector3(1, 2, 3), name };

            state.BeginSave();
            state.SaveObject(list);
            state.CompleteSave();

            list.Clear();
            list.Add(Vector3.zero);

            state.BeginRestore();
            state.RestoreObject(list);
            state.CompleteRestore();

            Assert.Equal(2, list.Count);
            Assert.Equal(new Vector3(1, 2, 3), list[0]);
            Assert.Same(name, list[1]);
        }

        class ShortReadSerializer : ITeakStateSerializer
        {
            public void WriteState(ref object instance, TeakStateBuffer buffer)
            {
                buffer.Write(1);
                buffer.Write(2);
            }

            public void ReadState(ref object instance, TeakStateBuffer buffer)
            {
                buffer.ReadInt32();
            }
        }

        [Fact]
        public void AStateReadThatDoesNotMatchItsWriteIsRefused()
        {
            var state = CreateState((typeof(Uri), typeof(ShortReadSerializer), true));
            var value = new Uri("http://127.0.0.1/");

            state.BeginSave();
            state.SaveObject(value);
            state.CompleteSave();

            state.BeginRestore();
            var error = Assert.ThrowsAny<Exception>(() => state.RestoreObject(value));
            Assert.Contains("does not match", error.Message);
        }
    }
}
