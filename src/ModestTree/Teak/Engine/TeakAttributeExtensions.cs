/*
 * Query helpers over a TeakAttribute chain, each walking Parent links from the given root toward
 * the oldest node. Names are matched by exact string equality, optionally narrowed by attribute
 * kind and by the runtime type of Contents. The Value and Syntax wrappers at the end only fix the
 * kind. Because the newest node comes first, single-result lookups return the most recently added
 * match and enumerations list matches from newest to oldest. A null root yields an empty sequence,
 * false or null.
 */
using System;
using System.Collections.Generic;

using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public static class TeakAttributeExtensions
    {
        /// <summary>
        /// This is an iterator method, so nothing runs until the sequence is enumerated. It then
        /// follows the chain from the root that was passed in, so nodes later prepended to a
        /// caller's root are not seen.
        /// </summary>
        public static IEnumerable<TeakAttribute> EnumerateAttributes(this TeakAttribute root)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    yield return cur;
                    cur = cur.Parent;
                }
            }
        }

        /// <summary>
        /// Pairs come out newest first, and each duplicate name gives its own pair. Building a
        /// dictionary from them therefore needs a rule for which pair wins.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, object>> EnumeratePairs(this TeakAttribute root)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    yield return new KeyValuePair<string, object>(cur.AttributeName, cur.Contents);
                    cur = cur.Parent;
                }
            }
        }

        public static IEnumerable<string> EnumerateKeys(this TeakAttribute root)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    yield return cur.AttributeName;
                    cur = cur.Parent;
                }
            }
        }

        /// <summary>
        /// Yields every node with this name, duplicates included. For a chain x=2 -&gt; x=1 it
        /// yields 2, then 1.
        /// </summary>
        public static IEnumerable<object> EnumerateContents(this TeakAttribute root, string name)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    if (cur.AttributeName == name)
                    {
                        yield return cur.Contents;
                    }

                    cur = cur.Parent;
                }
            }
        }

        /// <summary>
        /// The is T test skips entries whose Contents is null or of another type, even when the
        /// name matches, and the walk continues with older nodes.
        /// </summary>
        public static IEnumerable<T> EnumerateContents<T>(this TeakAttribute root, string name)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    if (cur.AttributeName == name && cur.Contents is T)
                    {
                        yield return (T)cur.Contents;
                    }

                    cur = cur.Parent;
                }
            }
        }

        /// <summary>
        /// Stops at the first node with the name. Unlike the generic lookups, it does not look at
        /// Contents.
        /// </summary>
        public static bool Contains(this TeakAttribute root, string name)
        {
            var cur = root;
            while (cur != null)
            {
                if (cur.AttributeName == name)
                {
                    return true;
                }

                cur = cur.Parent;
            }

            return false;
        }

        /// <summary>
        /// Returns the newest node with the name, or null when nothing matches or root is null.
        /// </summary>
        public static TeakAttribute Find(this TeakAttribute root, string name)
        {
            var cur = root;
            while (cur != null)
            {
                if (cur.AttributeName == name)
                {
                    return cur;
                }

                cur = cur.Parent;
            }

            return null;
        }

        /// <summary>
        /// Same walk as Find, but returns the node through result and reports success separately.
        /// </summary>
        public static bool TryFind(this TeakAttribute root, string name, out TeakAttribute result)
        {
            var cur = root;
            while (cur != null)
            {
                if (cur.AttributeName == name)
                {
                    result = cur;
                    return true;
                }

                cur = cur.Parent;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// A name match returns true even when Contents is null, so value == null does not mean the
        /// name is absent.
        /// </summary>
        public static bool TryGet(this TeakAttribute root, string name, out object value)
        {
            var cur = root;
            while (cur != null)
            {
                if (cur.AttributeName == name)
                {
                    value = cur.Contents;
                    return true;
                }

                cur = cur.Parent;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Keeps walking past a name match whose Contents is not a T. For a chain x="s" -&gt; x=5,
        /// TryGet&lt;int&gt;("x") returns 5 and true, while TryGet("x") returns "s". On failure,
        /// value is default(T), for example 0 for int.
        /// </summary>
        public static bool TryGet<T>(this TeakAttribute root, string name, out T value)
        {
            var cur = root;
            while (cur != null)
            {
                if (cur.AttributeName == name && cur.Contents is T)
                {
                    value = (T)cur.Contents;
                    return true;
                }

                cur = cur.Parent;
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Filters by kind only, so nodes of any name are yielded.
        /// </summary>
        public static IEnumerable<TeakAttribute> EnumerateAttributes(this TeakAttribute root, TeakAttribute.Types attributeType)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    if (cur.AttributeType == attributeType)
                    {
                        yield return cur;
                    }

                    cur = cur.Parent;
                }
            }
        }

        public static IEnumerable<string> EnumerateKeys(this TeakAttribute root, TeakAttribute.Types attributeType)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    if (cur.AttributeType == attributeType)
                    {
                        yield return cur.AttributeName;
                    }

                    cur = cur.Parent;
                }
            }
        }

        /// <summary>
        /// The kind is taken as stored. TeakAttribute.Add lets a Value node hold a TeakSyntax, or a
        /// Syntax node hold any object, and only the stored kind decides the match here.
        /// </summary>
        public static IEnumerable<object> EnumerateContents(this TeakAttribute root, string name, TeakAttribute.Types attributeType)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    if (cur.AttributeType == attributeType && cur.AttributeName == name)
                    {
                        yield return cur.Contents;
                    }

                    cur = cur.Parent;
                }
            }
        }

        public static IEnumerable<T> EnumerateContents<T>(this TeakAttribute root, string name, TeakAttribute.Types attributeType)
        {
            {
                var cur = root;
                while (cur != null)
                {
                    if (cur.AttributeType == attributeType && cur.AttributeName == name && cur.Contents is T)
                    {
                        yield return (T)cur.Contents;
                    }

                    cur = cur.Parent;
                }
            }
        }

        public static bool Contains(this TeakAttribute root, string name, TeakAttribute.Types attributeType)
        {
            var cur = root;
            while (cur != null)
            {
                if (cur.AttributeType == attributeType && cur.AttributeName == name)
                {
                    return true;
                }

                cur = cur.Parent;
            }

            return false;
        }

        public static bool TryGet(this TeakAttribute root, string name, TeakAttribute.Types attributeType, out object value)
        {
            var cur = root;
            while (cur != null)
            {
                if (cur.AttributeType == attributeType && cur.AttributeName == name)
                {
                    value = cur.Contents;
                    return true;
                }

                cur = cur.Parent;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Combines all three tests. A node that fails any of them is skipped and the walk
        /// continues, rather than ending the search.
        /// </summary>
        public static bool TryGet<T>(this TeakAttribute root, string name, TeakAttribute.Types attributeType, out T value)
        {
            var cur = root;
            while (cur != null)
            {
                if (cur.AttributeType == attributeType && cur.AttributeName == name && cur.Contents is T)
                {
                    value = (T)cur.Contents;
                    return true;
                }

                cur = cur.Parent;
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// The wrappers below only fix the kind to Value or Syntax and forward to the overloads
        /// above.
        /// </summary>
        public static IEnumerable<TeakAttribute> EnumerateValueAttributes(this TeakAttribute root)
        {
            return root.EnumerateAttributes(TeakAttribute.Types.Value);
        }

        public static IEnumerable<string> EnumerateValueKeys(this TeakAttribute root)
        {
            return root.EnumerateKeys(TeakAttribute.Types.Value);
        }

        public static IEnumerable<object> EnumerateValueContents(this TeakAttribute root, string name)
        {
            return root.EnumerateContents(name, TeakAttribute.Types.Value);
        }

        public static IEnumerable<T> EnumerateValueContents<T>(this TeakAttribute root, string name)
        {
            return root.EnumerateContents<T>(name, TeakAttribute.Types.Value);
        }

        public static bool ContainsValue(this TeakAttribute root, string name)
        {
            return root.Contains(name, TeakAttribute.Types.Value);
        }

        public static bool TryGetValue(this TeakAttribute root, string name, out object value)
        {
            return root.TryGet(name, TeakAttribute.Types.Value, out value);
        }

        public static bool TryGetValue<T>(this TeakAttribute root, string name, out T value)
        {
            return root.TryGet<T>(name, TeakAttribute.Types.Value, out value);
        }

        public static IEnumerable<TeakAttribute> EnumerateSyntaxAttributes(this TeakAttribute root)
        {
            return root.EnumerateAttributes(TeakAttribute.Types.Syntax);
        }

        public static IEnumerable<string> EnumerateSyntaxKeys(this TeakAttribute root)
        {
            return root.EnumerateKeys(TeakAttribute.Types.Syntax);
        }

        /// <summary>
        /// Also filters with is TeakSyntax, so a Syntax node whose Contents is null or not a
        /// TeakSyntax is skipped.
        /// </summary>
        public static IEnumerable<TeakSyntax> EnumerateSyntaxContents(this TeakAttribute root, string name)
        {
            return root.EnumerateContents<TeakSyntax>(name, TeakAttribute.Types.Syntax);
        }

        public static bool ContainsSyntax(this TeakAttribute root, string name)
        {
            return root.Contains(name, TeakAttribute.Types.Syntax);
        }

        /// <summary>
        /// On a miss, value is null, because default(TeakSyntax) is null for a class.
        /// </summary>
        public static bool TryGetSyntax(this TeakAttribute root, string name, out TeakSyntax value)
        {
            return root.TryGet<TeakSyntax>(name, TeakAttribute.Types.Syntax, out value);
        }
    }
}
