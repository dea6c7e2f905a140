/*
 * Helpers that read values from any IEditContext, treating an AggregateContext as a list of its
 * sub-contexts. The null-safe checks tell whether a context can be read, or read and written.
 * GetAllValues returns one value per sub-context for an aggregate, or a single value otherwise.
 * GetValue<T> falls back to the context's DefaultValue when it can't read a value or the value is
 * null.
 */
using System.Collections.Generic;
using ModestTree;
using System;

namespace ModestTree.Mellevo
{
    public static class IEditContextExtensions
    {
        public static bool IsValidForReadAndWrite(this IEditContext context)
        {
            return context != null
                && context.CanGetValue
                && !context.IsReadOnly;
        }

        public static bool IsValidForRead(this IEditContext context)
        {
            return context != null
                && context.CanGetValue;
        }

        public static List<object> GetAllValues(this IEditContext context)
        {
            return context.GetAllValues<object>();
        }

        /// <summary>
        /// For an aggregate, every sub-context must be readable. An aggregate with no sub-contexts
        /// counts as readable.
        /// </summary>
        public static bool CanGetAllValues(this IEditContext context)
        {
            var aggContext = context as AggregateContext;

            if (aggContext != null)
            {
                for (int i = 0; i < aggContext.SubContexts.Count; i++)
                {
                    if (!aggContext.SubContexts[i].CanGetValue)
                    {
                        return false;
                    }
                }

                return true;
            }

            return context.CanGetValue;
        }

        public static List<T> GetAllValues<T>(this IEditContext context)
        {
            var aggContext = context as AggregateContext;

            var result = new List<T>();

            if (aggContext != null)
            {
                for (int i = 0; i < aggContext.SubContexts.Count; i++)
                {
                    var subContext = aggContext.SubContexts[i];

                    // Aggregates are expanded only one level deep, and every sub-context must be
                    // readable, because the asserts reject nested aggregates and unreadable
                    // members.
                    Assert.That(!(subContext is AggregateContext));
                    Assert.That(subContext.CanGetValue, "Unexpected value for CanGetValue for context '{0}'", subContext.GetType().PrettyName());
                    // The cast is unchecked, so a value whose type doesn't match T throws
                    // InvalidCastException here.
                    result.Add((T)subContext.Value);
                }
            }
            else
            {
                // A context that is not an aggregate gives a one-item list, and it is read without
                // checking CanGetValue.
                result.Add((T)context.Value);
            }

            return result;
        }

        public static T GetValue<T>(this IEditContext context)
        {
            T result;

            // Value is read only after CanGetValue is checked, so a context whose getter fails when
            // unreadable is never read here.
            var value = context.CanGetValue ? context.Value : null;

            if (!context.CanGetValue || context.Value == null)
            {
                // An unreadable context and a null value both give the context's DefaultValue cast
                // to T.
                return (T)context.DefaultValue;
            }

            try
            {
                result = (T)value;
            }
            catch (InvalidCastException)
            {
                // For example, reading an int 3 as string logs "Cannot cast type 'System.Int32' to
                // 'System.String'". The bare throw then rethrows the original exception with its
                // stack trace intact.
                Log.Error("Cannot cast type '{0}' to '{1}'",
                    value == null ? "null" : value.GetType().ToString(), typeof(T));
                throw;
            }

            return result;
        }
    }
}
