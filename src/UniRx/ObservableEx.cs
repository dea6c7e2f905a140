/*
 * Collapses several observable streams, possibly of different element types, into one
 * IObservableRx<Unit> stream that fires whenever any source fires. It suits callers that care only
 * that something happened, not which value was carried. Each method passes its sources through
 * DiscardParameter, which turns each one into a Unit stream, and then hands those streams to
 * Observable.Merge; the one-source overload skips Merge. One overload takes an enumerable of
 * sources that share an element type. The rest are extension methods taking 1 to 26 sources, each
 * with its own type parameter so unrelated streams can be mixed. No state is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace UniRx
{
    /// <summary>
    /// Static, non-generic and not nested, which is what C# requires for the this-parameter methods
    /// below to be callable as source.ParameterlessMerge(...) wherever the UniRx namespace is
    /// imported.
    /// </summary>
    public static class ObservableEx
    {
        /// <summary>
        /// Not an extension method, so it is called as ObservableEx.ParameterlessMerge(list). All
        /// elements must share one T, which is why the fixed-arity overloads exist for mixed types;
        /// in exchange this one has no cap on how many sources it takes.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T>(IEnumerable<IObservableRx<T>> observables)
        {
            // Select is deferred, so DiscardParameter runs on each element only when the projected
            // sequence is enumerated, not when this method returns; a collection changed before
            // that point is seen in its changed form.
            return Observable.Merge(observables.Select(x => x.DiscardParameter()));
        }

        /// <summary>
        /// The single-source case needs no merge, so the receiver is only converted;
        /// x.ParameterlessMerge() then reads the same as the calls with more sources.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T>(this IObservableRx<T> s1)
        {
            // The result is exactly DiscardParameter's stream, so whatever that method does with
            // errors and completion passes through unchanged.
            return s1.DiscardParameter();
        }

        /// <summary>
        /// Example: clicks.ParameterlessMerge(scoreChanged), with an IObservableRx&lt;Unit&gt; and
        /// an IObservableRx&lt;int&gt;, yields one Unit stream; T1 and T2 are inferred from the
        /// arguments, so callers normally write no type arguments.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2>(this IObservableRx<T1> s1, IObservableRx<T2> s2)
        {
            // Merge interleaves values by when they arrive, so argument order says nothing about
            // output order; a value from s2 can come out before one from s1.
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter());
        }

        /// <summary>
        /// Three sources: the receiver plus two arguments. Because each type parameter is
        /// independent, an int, a string and a float stream can be combined without any common base
        /// type.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3)
        {
            // The three converted streams go to Merge together, so one subscription to the result
            // receives events from all three.
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter());
        }

        /// <summary>
        /// Four sources. When all four share one element type,
        /// ObservableEx.ParameterlessMerge(new[] { a, b, c, d }) builds the same kind of merged
        /// Unit stream; this overload is needed only when the types differ.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter());
        }

        /// <summary>
        /// Five sources. s1 is the receiver and s2 to s5 are positional; none of them is optional,
        /// so each overload matches exactly one argument count.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter());
        }

        /// <summary>
        /// Six sources; Merge receives the six converted streams in parameter order, s1 to s6.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter());
        }

        /// <summary>
        /// Seven sources. The result is itself an IObservableRx&lt;Unit&gt;, so it can be passed as
        /// s1 or any later argument to another overload to combine groups built in different
        /// places.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter());
        }

        /// <summary>
        /// Eight sources; each of T1 to T8 appears only in its own parameter, so type inference
        /// never has to reconcile two sources' element types.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter());
        }

        /// <summary>
        /// Nine sources; apart from the count, the body follows the same two steps as every other
        /// fixed-arity overload: convert each source, then merge.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter());
        }

        /// <summary>
        /// Ten sources. Adding or removing a source at a call site moves the call to the overload
        /// with one more or one fewer parameter, with no other change.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter());
        }

        /// <summary>
        /// Eleven sources, e.g. a.ParameterlessMerge(b, c, d, e, f, g, h, i, j, k), with a as s1
        /// and k as s11.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter());
        }

        /// <summary>
        /// Twelve sources; DiscardParameter is called twelve times, once per argument, before Merge
        /// is invoked, so unlike the enumerable overload every conversion happens while this method
        /// runs.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter());
        }

        /// <summary>
        /// Thirteen sources. Arguments are evaluated left to right before Merge runs, so a
        /// DiscardParameter call that throws on, say, s7 means Merge is never called.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter());
        }

        /// <summary>
        /// Fourteen sources; T1 to T14 may all be the same type, in which case the enumerable
        /// overload avoids naming each source as a separate argument.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter());
        }

        /// <summary>
        /// Fifteen sources; the merged stream carries only Unit, so a subscriber cannot tell which
        /// of the fifteen inputs fired.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter());
        }

        /// <summary>
        /// Sixteen sources; no argument is checked in this method, so any validation of the sixteen
        /// inputs is left to DiscardParameter and Merge.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter());
        }

        /// <summary>
        /// Seventeen sources, with T1 to T17 each inferred from its own argument; an explicit type
        /// argument list would have to name all seventeen types, since C# accepts all or none.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter());
        }

        /// <summary>
        /// Eighteen sources; the return value is exactly what Merge produces, with no further
        /// operator applied.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter());
        }

        /// <summary>
        /// Nineteen sources. Near the upper end, chaining keeps argument lists shorter:
        /// a.ParameterlessMerge(b, c).ParameterlessMerge(d, e) combines five streams in two steps.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18, IObservableRx<T19> s19)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter(), s19.DiscardParameter());
        }

        /// <summary>
        /// Twenty sources; every parameter after the receiver is required, so a call with nineteen
        /// arguments after the receiver picks this overload and one with twenty picks the
        /// twenty-one-source version.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18, IObservableRx<T19> s19, IObservableRx<T20> s20)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter(), s19.DiscardParameter(), s20.DiscardParameter());
        }

        /// <summary>
        /// Twenty-one sources; sources that already carry Unit are converted as well, since
        /// DiscardParameter is applied without regard to element type.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18, IObservableRx<T19> s19, IObservableRx<T20> s20, IObservableRx<T21> s21)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter(), s19.DiscardParameter(), s20.DiscardParameter(), s21.DiscardParameter());
        }

        /// <summary>
        /// Twenty-two sources, s1 to s22, merged in one Merge call rather than by chaining smaller
        /// overloads.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18, IObservableRx<T19> s19, IObservableRx<T20> s20, IObservableRx<T21> s21, IObservableRx<T22> s22)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter(), s19.DiscardParameter(), s20.DiscardParameter(), s21.DiscardParameter(), s22.DiscardParameter());
        }

        /// <summary>
        /// Twenty-three sources; no type parameter has a constraint, so value types such as int can
        /// sit alongside reference types.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18, IObservableRx<T19> s19, IObservableRx<T20> s20, IObservableRx<T21> s21, IObservableRx<T22> s22, IObservableRx<T23> s23)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter(), s19.DiscardParameter(), s20.DiscardParameter(), s21.DiscardParameter(), s22.DiscardParameter(), s23.DiscardParameter());
        }

        /// <summary>
        /// Twenty-four sources; this method caches nothing, so calling it twice with the same
        /// arguments builds two separate merged streams.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23, T24>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18, IObservableRx<T19> s19, IObservableRx<T20> s20, IObservableRx<T21> s21, IObservableRx<T22> s22, IObservableRx<T23> s23, IObservableRx<T24> s24)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter(), s19.DiscardParameter(), s20.DiscardParameter(), s21.DiscardParameter(), s22.DiscardParameter(), s23.DiscardParameter(), s24.DiscardParameter());
        }

        /// <summary>
        /// Twenty-five sources; one short of the largest overload, so only one more stream can be
        /// added before a call must be split or chained.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23, T24, T25>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18, IObservableRx<T19> s19, IObservableRx<T20> s20, IObservableRx<T21> s21, IObservableRx<T22> s22, IObservableRx<T23> s23, IObservableRx<T24> s24, IObservableRx<T25> s25)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter(), s19.DiscardParameter(), s20.DiscardParameter(), s21.DiscardParameter(), s22.DiscardParameter(), s23.DiscardParameter(), s24.DiscardParameter(), s25.DiscardParameter());
        }

        /// <summary>
        /// Twenty-six sources, the most any overload here takes. For 27 or more, merge a group
        /// first and pass the resulting Unit stream as one argument; for example, the result of a
        /// 26-source call used as s1 of a two-source call covers 27.
        /// </summary>
        public static IObservableRx<Unit> ParameterlessMerge<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23, T24, T25, T26>(this IObservableRx<T1> s1, IObservableRx<T2> s2, IObservableRx<T3> s3, IObservableRx<T4> s4, IObservableRx<T5> s5, IObservableRx<T6> s6, IObservableRx<T7> s7, IObservableRx<T8> s8, IObservableRx<T9> s9, IObservableRx<T10> s10, IObservableRx<T11> s11, IObservableRx<T12> s12, IObservableRx<T13> s13, IObservableRx<T14> s14, IObservableRx<T15> s15, IObservableRx<T16> s16, IObservableRx<T17> s17, IObservableRx<T18> s18, IObservableRx<T19> s19, IObservableRx<T20> s20, IObservableRx<T21> s21, IObservableRx<T22> s22, IObservableRx<T23> s23, IObservableRx<T24> s24, IObservableRx<T25> s25, IObservableRx<T26> s26)
        {
            return Observable.Merge(s1.DiscardParameter(), s2.DiscardParameter(), s3.DiscardParameter(), s4.DiscardParameter(), s5.DiscardParameter(), s6.DiscardParameter(), s7.DiscardParameter(), s8.DiscardParameter(), s9.DiscardParameter(), s10.DiscardParameter(), s11.DiscardParameter(), s12.DiscardParameter(), s13.DiscardParameter(), s14.DiscardParameter(), s15.DiscardParameter(), s16.DiscardParameter(), s17.DiscardParameter(), s18.DiscardParameter(), s19.DiscardParameter(), s20.DiscardParameter(), s21.DiscardParameter(), s22.DiscardParameter(), s23.DiscardParameter(), s24.DiscardParameter(), s25.DiscardParameter(), s26.DiscardParameter());
        }
    }
}
