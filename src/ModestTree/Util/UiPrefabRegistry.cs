/*
 * A component that stores named values on a prefab in per-type serialized arrays of id/value
 * pairs: components, colors, sprites, color blocks, sprite states and floats. AddPair and Find use
 * the same type dispatch to pick an array. AddPair grows that array by one entry, and Find returns
 * the first entry whose id matches, ignoring case. A value is therefore found only when asked for
 * under the type it was added with, except that every Component subtype shares one array.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Util
{
    public class UiPrefabRegistry : MonoBehaviour
    {
        public ComponentPair[] Components;
        public ColorPair[] Colors;
        public SpritePair[] Sprites;
        public ColorBlockPair[] ColorBlocks;
        public SpriteStatePair[] SpriteStates;
        public ValuePair[] Values;

        public void AddPair<T>(string id, T value)
        {
            // typeof(T) is the static type argument, so AddPair<Image>("x", img) files the value
            // among Components, while AddPair<object> reaches the unsupported-type throw.
            AddPair(id, value, typeof(T));
        }

        public void AddPair(string id, object value, Type type)
        {
            if (string.IsNullOrEmpty(id)) {
                throw new ArgumentException("Cannot be an empty string.", nameof(id));
            }
            // The duplicate check uses Find, so it is case-insensitive: adding "Icon" after "icon"
            // of the same type throws. An unsupported type finds nothing here and throws in the
            // final else instead.
            if (Find(id, type) != null) {
                throw Assert.CreateException($"A {type.Name} named '{id}' already exists.");
            }

            // Any Component subtype lands in the same Components array. A later Find for Image may
            // therefore return a Button stored under that id, so callers must check the concrete
            // type.
            if (type.DerivesFrom<Component>()) {
                AddPair(ref Components, new ComponentPair {
                    Id = id,
                    Value = (Component)value,
                });

            } else if (type == typeof(Color)) {
                // Unboxing needs the exact struct type, so a boxed value of any other type throws
                // InvalidCastException.
                AddPair(ref Colors, new ColorPair {
                    Id = id,
                    Value = (Color)value,
                });

            } else if (type == typeof(Sprite)) {
                AddPair(ref Sprites, new SpritePair {
                    Id = id,
                    Value = (Sprite)value,
                });

            } else if (type == typeof(ColorBlock)) {
                AddPair(ref ColorBlocks, new ColorBlockPair {
                    Id = id,
                    Value = (ColorBlock)value,
                });

            } else if (type == typeof(SpriteState)) {
                AddPair(ref SpriteStates, new SpriteStatePair {
                    Id = id,
                    Value = (SpriteState)value,
                });

            } else if (type == typeof(float)) {
                AddPair(ref Values, new ValuePair {
                    Id = id,
                    Value = (float)value,
                });

            } else {
                throw Assert.CreateException($"Type '{type.Name}' not supported by UiPrefabRegistry");
            }
        }

        public object Find(string id, Type type)
        {
            if (string.IsNullOrEmpty(id)) {
                return null;
            }

            if (type.DerivesFrom<Component>()) {

                return Find(ref Components, id);

            } else if (type == typeof(Color)) {

                return Find(ref Colors, id);

            } else if (type == typeof(Sprite)) {

                return Find(ref Sprites, id);

            } else if (type == typeof(ColorBlock)) {

                return Find(ref ColorBlocks, id);

            } else if (type == typeof(SpriteState)) {

                return Find(ref SpriteStates, id);

            } else if (type == typeof(float)) {

                return Find(ref Values, id);
            }
            // Unsupported types and null-or-empty ids return null instead of throwing, unlike
            // AddPair.
            return null;
        }

        void AddPair<T>(ref T[] array, T item) where T : IKeyValuePair, new()
        {
            // A serialized array may still be null on a component that was never deserialized.
            // Starting from an empty array lets the first add give length 1.
            array = array ?? new T[0];
            // Array.Resize makes a new array, and the ref parameter writes it back into the field,
            // so each add copies every existing entry.
            Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = item;
        }

        object Find<T>(ref T[] array, string id)
            where T : IKeyValuePair
        {
            // A null or empty array returns null. With duplicate ids, the first entry wins.
            if (array?.Length > 0) {
                for (int i = 0; i < array.Length; i++) {
                    if (string.Equals(array[i].Id, id, StringComparison.OrdinalIgnoreCase)) {
                        return array[i].Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The explicit interface members let the generic helpers read the public fields that Unity
        /// serializes. Struct values such as ColorBlock or float are boxed on read.
        /// </summary>
        [Serializable] public class ComponentPair : IKeyValuePair { public string Id; public Component Value; string IKeyValuePair.Id => Id; object IKeyValuePair.Value => Value; }
        [Serializable] public class ColorBlockPair : IKeyValuePair { public string Id; public ColorBlock Value; string IKeyValuePair.Id => Id; object IKeyValuePair.Value => Value; }
        [Serializable] public class ColorPair : IKeyValuePair { public string Id; public Color Value; string IKeyValuePair.Id => Id; object IKeyValuePair.Value => Value; }
        [Serializable] public class SpritePair : IKeyValuePair { public string Id; public Sprite Value; string IKeyValuePair.Id => Id; object IKeyValuePair.Value => Value; }
        [Serializable] public class SpriteStatePair : IKeyValuePair { public string Id; public SpriteState Value; string IKeyValuePair.Id => Id; object IKeyValuePair.Value => Value; }
        [Serializable] public class ValuePair : IKeyValuePair { public string Id; public float Value; string IKeyValuePair.Id => Id; object IKeyValuePair.Value => Value; }

        public interface IKeyValuePair
        {
            string Id { get; }
            object Value { get; }
        }
    }
}
