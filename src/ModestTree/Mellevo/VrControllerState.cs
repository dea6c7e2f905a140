/*
 * Defines a fixed set of controller states, each pairing an integer Value with a Name. All
 * instances are built once in the static constructor and gathered into a private list, which
 * GetFromName searches by name through CaseInsensitiveEquals.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Mellevo;
using UnityEngine.Events;
using Random = UnityEngine.Random;
using UniRx;
using VRTK;

namespace ModestTree.Mellevo
{
    public class VrControllerState
    {
        public string Name { get; private set; }

        public int Value { get; private set; }

        public static VrControllerState None { get; }
        public static VrControllerState Menu { get; }
        public static VrControllerState EditorInteract { get; }
        public static VrControllerState EditorTeleport { get; }
        public static VrControllerState EditorInstruction { get; }
        public static VrControllerState EditorHelp { get; }
        public static VrControllerState Hologate { get; }
        public static VrControllerState InteractTeleport { get; }

        /// <summary>
        /// _states is the only lookup source for GetFromName, so a new state needs both its own
        /// property and an entry in this list.
        /// </summary>
        private static List<VrControllerState>  _states;

        /// <summary>
        /// The constructor is private, so the static constructor creates the only instances; values
        /// are not contiguous, for example 1 is followed by 100.
        /// </summary>
        private VrControllerState(int val, string name)
        {
            Value = val;
            Name = name;
        }

        public static VrControllerState GetFromName(string name)
        {
            // SingleOrDefault returns null when no name matches and throws when more than one
            // does, so names must stay distinct across the list.
            var state = _states.Where(s => s.Name.CaseInsensitiveEquals(name)).SingleOrDefault();
            Assert.IsNotNull(state);
            return state;
        }

        /// <summary>
        /// The static constructor runs before any static member is first used, so the properties
        /// and _states are filled before GetFromName can run.
        /// </summary>
        static VrControllerState()
        {
            None = new VrControllerState(0, "None");
            Menu = new VrControllerState(1, "Menu");
            EditorInteract = new VrControllerState(100, "EditorInteract");
            EditorTeleport = new VrControllerState(101, "EditorTeleport");
            EditorInstruction = new VrControllerState(104, "EditorInstruction");
            EditorHelp = new VrControllerState(105, "EditorHelp");
            Hologate = new VrControllerState(200, "Hologate");
            InteractTeleport = new VrControllerState(241, "InteractTeleport");

            _states = new List<VrControllerState>
            {
                None,
                Menu,
                EditorInteract,
                EditorTeleport,
                EditorInstruction,
                EditorHelp,
                Hologate,
                InteractTeleport
            };
        }
    }
}
