using System;
using System.Collections.Generic;
using System.Linq;
using StudyRunner;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Bar series for the tests: the runner's sample bars, and small made-up ones.
    /// </summary>
    static class Bars
    {
        public static readonly List<Bar> Sample = Runner.ReadBars("bars.csv");

        /// <summary>
        /// A bar with no data, between bars 9 and 10: the host sends NaN for every input.
        /// </summary>
        public static Bar Invalid => new Bar { Date = Sample[9].Date.AddMinutes(1), Open = double.NaN, High = double.NaN, Low = double.NaN, Close = double.NaN };

        /// <summary>
        /// A bar far from the others in bar 10's minute, before it: bar 10 takes its place where a
        /// study keeps one bar a minute.
        /// </summary>
        public static Bar InBar10sMinute => new Bar { Date = Sample[10].Date, Open = 50, High = 51, Low = 49, Close = 50 };

        /// <summary>
        /// Runs the study over the sample bars with <paramref name="extra"/> put in before bar 10,
        /// in the history of its first call, and checks that the last 100 bars read and draw as
        /// they do without it.
        /// </summary>
        public static void LastBarsIgnore(string study, Bar extra)
        {
            var bars = Sample.ToList();
            bars.Insert(10, extra);
            IEnumerable<string> Read(IList<Bar> series)
            {
                var results = Runner.Run(study, series);
                return Enumerable.Range(series.Count - 100, 100).Select(t => string.Join(" ", results[t].Curves)
                    + string.Join(" ", results[t].Primitives.Select(p => Runner.Describe(p, series, t))));
            }
            Assert.Equal(Read(Sample), Read(bars));
        }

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
