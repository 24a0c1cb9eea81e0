using System;
using System.Collections.Generic;
using System.Linq;
using StudyRunner;

namespace Tests
{
    /// <summary>
    /// Bar series for the tests: the runner's sample bars, and small made-up ones.
    /// </summary>
    static class Bars
    {
        public static readonly List<Bar> Sample = Runner.ReadBars("bars.csv");

        /// <summary>
        /// One 15-minute bar per close; each bar opens at the previous close and reaches
        /// <paramref name="wick"/> beyond its body.
        /// </summary>
        public static List<Bar> FromCloses(IEnumerable<double> closes, double wick = 0.2)
        {
            var bars = new List<Bar>();
            double open = closes.First();
            foreach (var close in closes)
            {
                bars.Add(new Bar
                {
                    Date = new DateTime(2026, 1, 5, 9, 0, 0).AddMinutes(15 * bars.Count),
                    Open = open, Close = close,
                    High = Math.Max(open, close) + wick, Low = Math.Min(open, close) - wick
                });
                open = close;
            }
            return bars;
        }
    }
}
