/*
 * Turns lambda expressions into reflection metadata, so fields, properties and methods are named
 * in checked code rather than by string. The compiler builds an expression tree from the lambda,
 * and the private helpers read the member or called method off its body; the lambda itself is
 * never compiled or run. Static handles static members through parameterless lambdas, while
 * Instance<TClass> takes lambdas whose first parameter is the instance.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using ModestTree;

namespace ModestTree.Util
{
    public static class Strong
    {
        /// <summary>
        /// Throws InvalidCastException when the accessed member is a property rather than a field.
        /// </summary>
        private static FieldInfo GetFieldInfo(LambdaExpression lambda)
        {
            return (FieldInfo)GetMemberInfo(lambda);
        }

        private static PropertyInfo GetPropertyInfo(LambdaExpression lambda)
        {
            return (PropertyInfo)GetMemberInfo(lambda);
        }

        /// <summary>
        /// Works only when the lambda body is a bare member access such as () =&gt; SomeType.Value;
        /// any other body makes the cast throw InvalidCastException.
        /// </summary>
        private static MemberInfo GetMemberInfo(LambdaExpression lambda)
        {
            return ((MemberExpression)lambda.Body).Member;
        }

        /// <summary>
        /// The body must be a single method call; for () =&gt; SomeType.Run(0) this returns the
        /// MethodInfo of the overload chosen for an int argument.
        /// </summary>
        private static MethodInfo GetMethodInfo(LambdaExpression lambda)
        {
            return ((MethodCallExpression)lambda.Body).Method;
        }

        public static class Static
        {
            /// <summary>
            /// For example, Static.Field(() =&gt; SomeType.Count) yields the FieldInfo of the
            /// static field Count.
            /// </summary>
            public static FieldInfo Field<T>(Expression<Func<T>> m)
            {
                return Strong.GetFieldInfo(m);
            }

            public static PropertyInfo Property<T>(Expression<Func<T>> m)
            {
                return Strong.GetPropertyInfo(m);
            }

            public static MethodInfo Method(Expression<Action> m)
            {
                return Strong.GetMethodInfo(m);
            }

            /// <summary>
            /// The type parameters supply lambda parameters to pass as call arguments, as in
            /// Method&lt;int&gt;(x =&gt; SomeType.Run(x)), which picks the overload taking int
            /// without writing a value.
            /// </summary>
            public static MethodInfo Method<T1>(Expression<Action<T1>> m)
            {
                return Strong.GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2>(Expression<Action<T1, T2>> m)
            {
                return Strong.GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3>(Expression<Action<T1, T2, T3>> m)
            {
                return Strong.GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4>(Expression<Action<T1, T2, T3, T4>> m)
            {
                return Strong.GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4, T5>(Expression<Action<T1, T2, T3, T4, T5>> m)
            {
                // Calls the enclosing class's private helper directly; nested classes can reach
                // it, so this matches the Strong.-qualified calls.
                return GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4, T5, T6>(Expression<Action<T1, T2, T3, T4, T5, T6>> m)
            {
                return GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4, T5, T6, T7>(Expression<Action<T1, T2, T3, T4, T5, T6, T7>> m)
            {
                return GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4, T5, T6, T7, T8>(Expression<Action<T1, T2, T3, T4, T5, T6, T7, T8>> m)
            {
                return GetMethodInfo(m);
            }
        }

        public static class Instance<TClass>
        {
            /// <summary>
            /// The lambda receives an instance, so Instance&lt;SomeType&gt;.Field(s =&gt; s.count)
            /// returns the count field of SomeType.
            /// </summary>
            public static FieldInfo Field<T>(Expression<Func<TClass, T>> m)
            {
                return Strong.GetFieldInfo(m);
            }

            public static PropertyInfo Property<T>(Expression<Func<TClass, T>> m)
            {
                return Strong.GetPropertyInfo(m);
            }

            /// <summary>
            /// For example, Instance&lt;SomeType&gt;.Method(s =&gt; s.Reset()) returns the instance
            /// method Reset.
            /// </summary>
            public static MethodInfo Method(Expression<Action<TClass>> m)
            {
                return Strong.GetMethodInfo(m);
            }

            public static MethodInfo Method<T1>(Expression<Action<TClass,T1>> m)
            {
                return Strong.GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2>(Expression<Action<TClass, T1, T2>> m)
            {
                return Strong.GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3>(Expression<Action<TClass, T1, T2, T3>> m)
            {
                return Strong.GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4>(Expression<Action<TClass, T1, T2, T3, T4>> m)
            {
                return GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4, T5>(Expression<Action<TClass, T1, T2, T3, T4, T5>> m)
            {
                return GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4, T5, T6>(Expression<Action<TClass, T1, T2, T3, T4, T5, T6>> m)
            {
                return GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4, T5, T6, T7>(Expression<Action<TClass, T1, T2, T3, T4, T5, T6, T7>> m)
            {
                return GetMethodInfo(m);
            }

            public static MethodInfo Method<T1, T2, T3, T4, T5, T6, T7, T8>(Expression<Action<TClass, T1, T2, T3, T4, T5, T6, T7, T8>> m)
            {
                return GetMethodInfo(m);
            }
        }
    }
}
