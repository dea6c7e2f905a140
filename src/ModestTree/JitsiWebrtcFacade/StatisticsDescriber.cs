/*
 * Keeps every recorded value and recomputes mean, sample variance and standard deviation over the
 * whole list on each read.
 */
using System;
using System.Collections.Generic;
using Unity.WebRTC;
using UnityEngine;
using Zenject;
using System.Linq;


namespace ModestTree.JitsiWebrtcFacade
{
    public class StatisticsDescriber
    {
        private readonly List<double> _history = new List<double>();

        /// <summary>
        /// Check Readable first: with no values Average is 0 / 0, which is NaN.
        /// </summary>
        public bool Readable => Count > 0;
        public double Average => _history.Sum() / Count;
        public double StandardDeviation => Math.Sqrt(Variance);
        public double Variance
        {
            get
            {
                var average = Average;
                // Count - 1 gives sample variance: 2 and 4 average 3, squared deviations sum to 2,
                // and 2 / 1 = 2; a single value gives NaN.
                return _history.Sum(value => Math.Pow(value - average, 2)) / (Count - 1);
            }
        }
        public int Count => _history.Count;

        public void RecordValue(double value)
        {
            _history.Add(value);
        }

        public void Clear()
        {
            _history.Clear();
        }
    }
}
