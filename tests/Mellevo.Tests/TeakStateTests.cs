/*
 * Checks that TeakState, built through the serialization installer, restores what it saved and
 * rejects a serializer whose read does not match its write. Each test builds its own state through
 * CreateState. It then calls BeginSave, SaveObject and CompleteSave before BeginRestore and
 * RestoreObject, and only a restore that succeeds reaches CompleteRestore.
 */
using System;
using System.Collections.Generic;
using ModestTree.Teak.Engine;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class TeakStateTests
    {
        // The state the player makes: the installer's serializers, and any one a test adds.
        static TeakState CreateState(params (Type Contract, Type Serializer)[] extraSerializers)
        {
            // A new container on every call keeps a serializer that one test adds out of every
            // other test.
            var container = new DiContainer();
            TeakStateSerializationInstaller.Install(container);

            // With no arguments this loop is skipped, so the state has only the installer's
            // serializers.
            foreach (var (contract, serializer) in extraSerializers)
            {
                TeakStateSerializationInstaller.InstallSerializer(container, contract, serializer);
            }

            return container.Resolve<TeakState.Factory>().Create();
        }

        [Fact]
        public void ARestoredStateBringsBackTheSavedListAndItsValues()
        {
            var state = CreateState();
            var name = "door";
            var list = new List<object> { new Vector3(1, 2, 3), name };

            state.BeginSave();
            state.SaveObject(list);
            state.CompleteSave();

            // The list is changed after the save, so the assertions pass only if the restore drops
            // the stray zero vector and puts both saved items back.
            list.Clear();
            list.Add(Vector3.zero);

            state.BeginRestore();
            state.RestoreObject(list);
            state.CompleteRestore();

            Assert.Equal(2, list.Count);
            Assert.Equal(new Vector3(1, 2, 3), list[0]);
            // Same, not Equal: the string must come back as the very reference that was saved.
            Assert.Same(name, list[1]);
        }

        /// <summary>
        /// Writes two ints but reads back only one, so one value is always left unread on restore.
        /// </summary>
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
            // Registering this serializer for Uri makes saving and restoring the Uri go through
            // it.
            var state = CreateState((typeof(Uri), typeof(ShortReadSerializer)));
            var value = new Uri("http://127.0.0.1/");

            state.BeginSave();
            state.SaveObject(value);
            state.CompleteSave();

            state.BeginRestore();
            // The unread int makes RestoreObject throw, so CompleteRestore is never reached here.
            var error = Assert.ThrowsAny<Exception>(() => state.RestoreObject(value));
            Assert.Contains("does not match", error.Message);
        }
    }
}
