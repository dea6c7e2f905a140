/*
 * Describes what an asset binding is keyed on: a state (Path or Value), a text and an optional
 * category. Path keys hold a file extension or the directory marker, and Value keys hold a type's
 * full name. Static factories build keys from types, extensions, file names or directories.
 * Equality and IsConvertableTo compare text and category case-insensitively. A nested Serializer
 * writes and reads the three fields by name.
 */
using System;
using System.IO;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    public struct BindingKey : IEquatable<BindingKey>
    {
        /// <summary>
        /// All fields are zero or null here, so default(BindingKey) compares equal to None.
        /// </summary>
        public static readonly BindingKey None = new BindingKey(States.None, null, null);
        public static readonly BindingKey DefaultDirectory = new BindingKey(States.Path, "Directory", null);
        public static readonly BindingKey DefaultWildcard = new BindingKey(States.Path, "*", "*");

        #region Serializer

        public class Serializer : StructSerializer<BindingKey>
        {
            /// <summary>
            /// Fields are assigned directly, so the constructor's check that only None keys have
            /// null Text does not run on load.
            /// </summary>
            public override void DeserializeContents(ref BindingKey value, int version, ISerializationReader reader)
            {
                value.State = reader.Read<States>("State");
                value.Text = reader.Read<string>("Text");
                value.Category = reader.Read<string>("Category");
            }

            public override void SerializeContents(ref BindingKey value, ISerializationWriter writer)
            {
                writer.Write("State", value.State);
                writer.Write("Text", value.Text);
                writer.Write("Category", value.Category);
            }
        }

        #endregion

        public enum States
        {
            None = 0,
            Path,
            Value,
        }

        public States State;
        public string Text;

        // category optionally identifies the target of the asset
        // this is useful for catching asset types that share the same extension
        public string Category;

        /// <summary>
        /// Text must be null exactly when state is None; the category is not checked and may be
        /// null.
        /// </summary>
        public BindingKey(States state, string value, string category)
        {
            if (state == States.None)
            {
                Assert.That(value == null, "invalid value for given state");
            }
            else
            {
                Assert.That(value != null, "invalid value for given state");
            }

            Text = value;

            State = state;
            Category = category;
        }

        public static BindingKey FromType<T>(string category = null)
        {
            return new BindingKey(States.Value, typeof(T).FullName, category);
        }
        public static BindingKey FromType(Type type, string category = null)
        {
            return new BindingKey(States.Value, type.FullName, category);
        }
        public static BindingKey FromExtension(string extension, string category = null)
        {
            // Accepts "", "*", a dotted extension such as ".png", or the directory marker in any
            // letter case, as in "directory".
            Assert.That(extension == "" || extension == "*" || extension.StartsWith(".") || StringComparer.OrdinalIgnoreCase.Equals(extension, DefaultDirectory.Text));
            return new BindingKey(States.Path, extension, category);
        }
        public static BindingKey FromFileName(string fileName, bool isDirectory = false, string category = null)
        {
            // "art/hero.png" gives Path ".png". A name without an extension gives an empty Text,
            // and a directory gives the "Directory" marker.
            return new BindingKey(States.Path, isDirectory ? DefaultDirectory.Text : Path.GetExtension(fileName), category);
        }
        public static BindingKey FromDirectory(string category = null)
        {
            return new BindingKey(States.Path, DefaultDirectory.Text, category);
        }

        public bool IsTextEqual(string value) { return StringComparer.OrdinalIgnoreCase.Equals(value, Text); }
        public bool IsCategoryEqual(string value) { return StringComparer.OrdinalIgnoreCase.Equals(value, Category); }
        public bool IsNone { get { return State == States.None; } }
        public bool IsValue { get { return State == States.Value; } }
        public bool IsPath { get { return State == States.Path; } }
        public bool IsFile { get { return State == States.Path && !IsTextEqual(DefaultDirectory.Text); } }
        public bool IsDirectory { get { return State == States.Path && IsTextEqual(DefaultDirectory.Text); } }
        public string FileExtension
        {
            get
            {
                // Text already holds an extension, so ".png" comes back unchanged.
                Assert.That(IsFile, "binding key is not a file path");
                return Path.GetExtension(Text);
            }
        }

        public bool Equals(BindingKey other)
        {
            // State must match exactly, while Text and Category match ignoring case, so ".PNG"
            // equals ".png".
            return State == other.State && IsTextEqual(other.Text) && IsCategoryEqual(other.Category);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + State.GetHashCode();
                // A null Text or Category adds 0, so keys that differ only in which field is null
                // can still collide.
                hash = hash * 23 + (Text?.CaseInsensitiveGetHashCode() ?? 0);
                hash = hash * 23 + (Category?.CaseInsensitiveGetHashCode() ?? 0);
                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            return obj is BindingKey && Equals((BindingKey)obj);
        }

        public override string ToString()
        {
            // DefaultWildcard prints as "Path<*> '*'", and FromType<string>() prints as "Value
            // 'System.String'".
            return Category == null ? $"{State} '{Text}'" : $"{State}<{Category}> '{Text}'";
        }

        public static bool operator ==(BindingKey lhs, BindingKey rhs)
        {
            return lhs.Equals(rhs);
        }

        public static bool operator !=(BindingKey lhs, BindingKey rhs)
        {
            return !(lhs.Equals(rhs));
        }

        /// <summary>
        /// Matching is one-way: a "*" text or category on this key matches anything in the other
        /// key. For example, DefaultWildcard converts to (Path, ".png", null) because the state
        /// matches, "*" covers the text and "*" covers the null category. That ".png" key does not
        /// convert back, because neither ".png" nor its null category matches "*". States must
        /// always be equal.
        /// </summary>
        public bool IsConvertableTo(BindingKey other)
        {
            if (State == other.State && (IsTextEqual(other.Text) || IsTextEqual(DefaultWildcard.Text)))
            {
                return IsCategoryEqual(other.Category) || IsCategoryEqual(DefaultWildcard.Category);
            }
            return false;
        }
    }
}
