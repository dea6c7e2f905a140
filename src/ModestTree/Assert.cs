/*
 * Each check formats its message with Format and, when the condition fails, throws the
 * AssertException made by CreateException. Warn instead hands the message to Log.Warn and returns.
 * The overloads without a message forward to the ones with one, passing an empty message. The
 * CreateException overloads are public and only build the exception; the caller throws it.
 */
using System;
using System.Collections;
using System.Linq;

namespace ModestTree
{
    /// <summary>
    /// The checks the code makes of its own state. A failed check throws, except Warn, which only
    /// logs.
    /// </summary>
    public static class Assert
    {
        public static void That(bool condition)
        {
            if (!condition)
            {
                throw CreateException("Assert hit!");
            }
        }

        public static void That(bool condition, string message, params object[] args)
        {
            if (!condition)
            {
                throw CreateException("Assert hit! " + Format(message, args));
            }
        }

        public static void Warn(bool condition)
        {
            if (!condition)
            {
                // Logs through Log.Warn and returns, so the caller carries on past a failed check.
                Log.Warn("Warning assert hit!");
            }
        }

        public static void Warn(bool condition, string message, params object[] args)
        {
            if (!condition)
            {
                Log.Warn("Warning assert hit! " + Format(message, args));
            }
        }

        public static void IsNull(object value)
        {
            if (value != null)
            {
                // Only the value found is shown, and string.Format turns it into text through the
                // object's ToString.
                throw CreateException("Assert hit! Expected null pointer but instead found '{0}'", value);
            }
        }

        public static void IsNull(object value, string message, params object[] args)
        {
            if (value != null)
            {
                throw CreateException("Assert hit! Expected null pointer but instead found '{0}': {1}", value, Format(message, args));
            }
        }

        public static void IsNotNull(object value)
        {
            if (value == null)
            {
                throw CreateException("Assert hit! Found null pointer when value was expected");
            }
        }

        public static void IsNotNull(object value, string message, params object[] args)
        {
            if (value == null)
            {
                throw CreateException("Assert hit! Found null pointer when value was expected. " + Format(message, args));
            }
        }

        public static void IsEqual(object left, object right)
        {
            IsEqual(left, right, "");
        }

        public static void IsEqual(object left, object right, string message, params object[] args)
        {
            // Uses object.Equals, so two nulls are equal and boxed values compare by value. The
            // right argument is reported as the expected value and the left as the one found, e.g.
            // IsEqual(3, 4) reports expected '4' but found '3'.
            if (!Equals(left, right))
            {
                throw CreateException("Assert Hit! {0}\nExpected '{1}' but found '{2}'",
                    Format(message, args), right.NullSafeToString(), left.NullSafeToString());
            }
        }

        public static void IsNotEqual(object left, object right)
        {
            IsNotEqual(left, right, "");
        }

        public static void IsNotEqual(object left, object right, string message, params object[] args)
        {
            if (Equals(left, right))
            {
                throw CreateException("Assert Hit! {0}\nExpected a value other than '{1}'",
                    Format(message, args), right.NullSafeToString());
            }
        }

        public static void IsEmpty(IEnumerable sequence)
        {
            IsEmpty(sequence, "");
        }

        public static void IsEmpty(IEnumerable sequence, string message, params object[] args)
        {
            // A null sequence passes as empty. Otherwise Any reads at most the first element, so a
            // lazy sequence is only started.
            if (sequence != null && sequence.Cast<object>().Any())
            {
                throw CreateException("Assert Hit! Expected empty sequence. " + Format(message, args));
            }
        }

        public static void IsNotEmpty(IEnumerable sequence)
        {
            IsNotEmpty(sequence, "");
        }

        public static void IsNotEmpty(IEnumerable sequence, string message, params object[] args)
        {
            // A null sequence fails, the same as one with no elements.
            if (sequence == null || !sequence.Cast<object>().Any())
            {
                throw CreateException("Assert Hit! Expected a non-empty sequence. " + Format(message, args));
            }
        }

        public static void IsType<T>(object value)
        {
            IsType<T>(value, "");
        }

        public static void IsType<T>(object value, string message, params object[] args)
        {
            // A null value always fails, since 'is' is false for null.
            if (!(value is T))
            {
                throw CreateException("Assert Hit! Wrong type found. Expected '{0}' but found '{1}'. {2}",
                    typeof(T).Name, value == null ? "null" : value.GetType().Name, Format(message, args));
            }
        }

        public static void DerivesFromOrEqual<T>(Type type)
        {
            DerivesFromOrEqual(typeof(T), type);
        }

        /// <summary>
        /// Checks that the second type is the first one or derives from it.
        /// </summary>
        public static void DerivesFromOrEqual(Type baseType, Type type)
        {
            // IsAssignableFrom also passes for an interface the type implements, e.g.
            // (IDisposable, MemoryStream), and when both arguments are the same type.
            if (!baseType.IsAssignableFrom(type))
            {
                throw CreateException("Assert Hit! Expected type '{0}' to derive from or equal '{1}'", type.Name, baseType.Name);
            }
        }

        public static Exception CreateException()
        {
            return new AssertException("Assert hit!");
        }

        public static Exception CreateException(string message, params object[] args)
        {
            return new AssertException(Format(message, args));
        }

        public static Exception CreateException(Exception innerException, string message, params object[] args)
        {
            // Wraps the inner exception in a plain Exception, so a catch for AssertException does
            // not see it.
            return new Exception(Format(message, args), innerException);
        }

        /// <summary>
        /// An exception of the given type, made with the formatted message.
        /// </summary>
        public static TException CreateException<TException>(string message, params object[] args)
            where TException : Exception
        {
            // TException needs a public constructor that takes one string; without one, Activator
            // throws MissingMethodException instead of returning an exception.
            return (TException)Activator.CreateInstance(typeof(TException), Format(message, args));
        }

        static string Format(string message, object[] args)
        {
            // A null message becomes an empty string, so checks called without a message still
            // format.
            if (message == null)
            {
                return "";
            }

            // With no arguments the message is returned unchanged, so braces in it are safe:
            // ("Count {0}", [5]) gives "Count 5", while ("Use {x}", []) stays "Use {x}".
            return args == null || args.Length == 0 ? message : string.Format(message, args);
        }
    }
}
