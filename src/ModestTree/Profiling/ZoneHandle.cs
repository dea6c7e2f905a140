using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ModestTree.Profiling
{
    /// <summary>
    /// A named piece of code whose run time is measured: Begin/End around it, or
    /// using (zone.Auto()). Each End adds one call and its time to the zone's totals in
    /// MtProfiler, while profiling is on.
    /// </summary>
    public class ZoneHandle
    {
        readonly Stack<long> _starts = new Stack<long>();

        public ZoneHandle(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void Begin()
        {
            _starts.Push(Stopwatch.GetTimestamp());
        }

        public void End()
        {
            Assert.That(_starts.Count > 0, "Zone '{0}' ended without a begin", Name);
            var elapsed = Stopwatch.GetTimestamp() - _starts.Pop();
            MtProfiler.Record(Name, elapsed);
        }

        public ZoneScope Auto()
        {
            Begin();
            return new ZoneScope(this);
        }

        /// <summary>
        /// Measures a one-off zone of the given name.
        /// </summary>
        public static ZoneScope Auto(string name)
        {
            return new ZoneHandle(name).Auto();
        }

        void SetNote(string note)
        {
            MtProfiler.SetNote(Name, note);
        }

        /// <summary>
        /// Ends its zone when disposed; a note says what the measured run was about.
        /// </summary>
        public sealed class ZoneScope : IDisposable
        {
            ZoneHandle _zone;

            public ZoneScope(ZoneHandle zone)
            {
                _zone = zone;
            }

            public void SetNote(string note)
            {
                _zone?.SetNote(note);
            }

            public void Dispose()
            {
                // A second Dispose must not end the zone twice.
                _zone?.End();
                _zone = null;
            }
        }
    }

    /// <summary>
    /// Keeps the totals of every measured zone, under the application's name.
    /// </summary>
    public static class MtProfiler
    {
        static readonly object _lock = new object();
        static readonly Dictionary<string, ZoneTotals> _zones = new Dictionary<string, ZoneTotals>();

        public static bool IsEnabled { get; set; }

        public static string ApplicationName { get; private set; }

        public static void SetApplicationName(string name)
        {
            ApplicationName = name;
        }

        public static void Record(string zoneName, long elapsedTicks)
        {
            if (!IsEnabled)
            {
                return;
            }

            lock (_lock)
            {
                var totals = GetTotals(zoneName);
                totals.Calls++;
                totals.Ticks += elapsedTicks;
            }
        }

        // Callers hold _lock
        static ZoneTotals GetTotals(string zoneName)
        {
            if (!_zones.TryGetValue(zoneName, out var totals))
            {
                totals = new ZoneTotals();
                _zones.Add(zoneName, totals);
            }

            return totals;
        }

        public static void SetNote(string zoneName, string note)
        {
            if (!IsEnabled)
            {
                return;
            }

            lock (_lock)
            {
                GetTotals(zoneName).LastNote = note;
            }
        }

        class ZoneTotals
        {
            public string LastNote;
            public int Calls;
            public long Ticks;
        }
    }

    /// <summary>
    /// Notes about the run (e.g. what a benchmark measured) kept under the application's name.
    /// </summary>
    public static class MtMetricsRecorder
    {
        static readonly List<string> _notes = new List<string>();

        public static string ApplicationName { get; private set; }

        public static void SetApplicationName(string name)
        {
            ApplicationName = name;
        }

        public static void SetNote(string note)
        {
            lock (_notes)
            {
                _notes.Add(note);
            }
        }
    }

    /// <summary>
    /// Turns profiling on for the whole program; the project-wide installer runs it first.
    /// </summary>
    public static class MtProfilingInstaller
    {
        public static void Install()
        {
            MtProfiler.IsEnabled = true;
        }
    }
}
