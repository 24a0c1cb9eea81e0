/*
 * Tests the DalraTra study in two ways. Some run it through Runner.Run over the sample bars and
 * check its curves and the primitives it draws. Others build a KPO with Engine, fill it by calling
 * loadData bar by bar, and call momentumPeak, divergence and kpo on it directly. Each test builds
 * its own KPO, so tests share only the read-only Bars.Sample and TwoHighs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CQG.Operators.Primitives;
using DalraTra;
using StudyRunner;
using Xunit;

namespace Tests
{
    public class DalraTraTests
    {
        // The operator's own settings, with short cycles so that a few bars suffice.
        static KPO Engine(float peakFixed = 200, int percent = 90, float peakStdDev = 2.25f)
        {
            // The positional arguments are passed as they stand; only the 12th, 13th and 14th
            // (peakStdDev, percent, peakFixed) change from test to test.
            return new KPO(1, true, 0, 2, 2, 10, 2, 55, 0.01f, 50, 100f, peakStdDev, percent, peakFixed, 2, 0, true, 2, true);
        }

        static KPO Loaded(KPO kpo, IList<double> highs)
        {
            // Each high becomes a bar with open and close 0.5 below it and low 1 below it, so high
            // 105 gives 104.5, 105, 104, 104.5; both numeric arguments are the 1-based bar number.
            for (int i = 0; i < highs.Count; i++)
                kpo.loadData((float)highs[i] - 0.5f, (float)highs[i], (float)highs[i] - 1, (float)highs[i] - 0.5f, i + 1, i + 1, DateTime.MinValue);
            return kpo;
        }

        /// <summary>
        /// Two price peaks: 105 at index 3 and a higher 106 at index 9, with 102 between them; the
        /// divergence tests put their momentum peaks at the same indices.
        /// </summary>
        static readonly double[] TwoHighs = { 101, 102, 103, 105, 103, 102, 102, 103, 104, 106, 104, 103 };

        [Fact]
        public void DrawsTheOscillatorItsPeakOutLineAndItsMarks()
        {
            var results = Runner.Run("DalraTra", Bars.Sample);
            // From bar 67 on, KPO must be a number, and POLine must lie within ±200 with the same
            // sign as KPO.
            Assert.All(results.Skip(67), r =>
            {
                Assert.False(double.IsNaN(r["KPO"]));
                Assert.InRange(r["POLine"], -200, 200);
                Assert.Equal(Math.Sign(r["KPO"]), Math.Sign(r["POLine"]));
            });
            var primitives = results.SelectMany(r => r.Primitives).ToList();
            Assert.Contains(primitives, p => p is LinePrimitive l && l.Tooltip.StartsWith("KPO HistoPeak"));
            Assert.Contains(primitives, p => p is TextPrimitive t && t.Text == "P");
            Assert.Contains(primitives, p => p is LinePrimitive l && l.Pen.Color == System.Drawing.Color.DarkGreen);
        }

        [Fact]
        public void PeakFilterIsTheSmallestPeakMarked()
        {
            // PeakFilter 1000 must remove every HistoPeak line, although the previous test shows
            // that the defaults draw some.
            var marks = Runner.Run("DalraTra", Bars.Sample, new Dictionary<string, string> { ["PeakFilter"] = "1000" }).SelectMany(r => r.Primitives);
            Assert.DoesNotContain(marks, p => p is LinePrimitive l && l.Tooltip.StartsWith("KPO HistoPeak"));
        }

        [Fact]
        public void AnInvalidBarOrABarInTheSameMinuteAsTheNextIsLeftOutOfTheHistory()
        {
            Bars.LastBarsIgnore("DalraTra", Bars.Invalid);
            Bars.LastBarsIgnore("DalraTra", Bars.InBar10sMinute);
        }

        [Fact]
        public void TheSlopeFilterDropsAPeakBarelyAboveItsNeighbours()
        {
            var kpo = Engine();
            // With the same last three arguments, 9, 10, 9 gives 1 and its mirror gives -1. The
            // same shape only 0.05 apart gives 0, and so does 9, 10, 9 with 11 as the last
            // argument.
            Assert.Equal(1, kpo.momentumPeak(new double[] { 0, 9, 10, 9, 0 }, 2, 1, 0));
            Assert.Equal(-1, kpo.momentumPeak(new double[] { 0, -9, -10, -9, 0 }, 2, 1, 0));
            Assert.Equal(0, kpo.momentumPeak(new double[] { 0, 9.95, 10, 9.95, 0 }, 2, 1, 0));
            Assert.Equal(0, kpo.momentumPeak(new double[] { 0, 9, 10, 9, 0 }, 2, 1, 11));
        }

        [Fact]
        public void APeakBeyondThePeakOutLineIsAPeakOut()
        {
            // A sine of amplitude 5 around 100 with a period of 8π (about 25 bars) gives about
            // three cycles over 80 closes.
            var closes = Enumerable.Range(0, 80).Select(i => 100 + 5 * Math.Sin(i / 4.0)).ToList();
            int Count(KPO kpo, Func<KPO, bool> mark)
            {
                int count = 0;
                for (int i = 0; i < closes.Count; i++)
                {
                    kpo.loadData((float)closes[i], (float)closes[i] + 0.3f, (float)closes[i] - 0.3f, (float)closes[i], i + 1, i + 1, DateTime.MinValue);
                    // A bar counts only when kpo returns true for it and the mark holds.
                    if (kpo.kpo(i + 1) && mark(kpo)) count++;
                }
                return count;
            }
            int peaks = Count(Engine(), k => k.HPeak);
            Assert.True(peaks > 3);
            // Three engines get identical bars. With peakFixed 1, every HPeak counted under the
            // defaults must have PeakOutHisto 1. With peakFixed 1000 and percent 100, no
            // calculated bar may have a PeakOutHisto other than -1.
            Assert.Equal(peaks, Count(Engine(peakFixed: 1), k => k.HPeak && k.PeakOutHisto == 1));
            Assert.Equal(0, Count(Engine(peakFixed: 1000, percent: 100), k => k.PeakOutHisto != -1));
        }

        [Fact]
        public void HigherPriceWithALowerMomentumPeakIsABearishDivergence()
        {
            var kpo = Loaded(Engine(), TwoHighs);
            var momentum = new double[] { 0, 1, 3, 10, 3, 2, 2, 2, 3, 8, 3, 1 };
            var matches = new List<peakMatches>();
            bool bridging;
            // The first call, at the momentum peak of 10 on bar 3, gives -1. The second, at bar 9,
            // reuses the same list and gives 3, the earlier peak: price rose from 105 to 106 while
            // momentum fell from 10 to 8.
            Assert.Equal(-1, kpo.divergence(momentum, 1, 3, 4, matches, 0, out bridging));
            Assert.Equal(3, kpo.divergence(momentum, 1, 9, 10, matches, 0, out bridging));
            Assert.False(bridging);

            // At 11, momentum no longer falls, so even a supplied match (3, 3) gives -1.
            momentum[9] = 11;
            Assert.Equal(-1, kpo.divergence(momentum, 1, 9, 10, new List<peakMatches> { new peakMatches(3, 3) }, 0, out bridging));
        }

        [Fact]
        public void LowerPriceWithAHigherMomentumTroughIsABullishDivergence()
        {
            // Mirroring as 300 − h makes bar 9 (194) lower than bar 3 (195), while the momentum
            // trough at bar 9 (-8) is higher than the one at bar 3 (-10).
            var kpo = Loaded(Engine(), TwoHighs.Select(h => 300 - h).ToList());
            var momentum = new double[] { 0, -1, -3, -10, -3, -2, -2, -2, -3, -8, -3, -1 };
            bool bridging;
            Assert.Equal(3, kpo.divergence(momentum, -1, 9, 10, new List<peakMatches> { new peakMatches(3, 3) }, 0, out bridging));
        }

        [Fact]
        public void MomentumBetweenThePeaksDecidesLineOfSightAndBridging()
        {
            var kpo = Loaded(Engine(), TwoHighs);
            // The straight line from 10 at bar 3 to 8 at bar 9 is at 9 on bar 6. The value 9.5 on
            // that bar lies above it and gives -1; the value 6 lies below it, gives 3 and sets
            // bridging.
            var crossing = new double[] { 0, 1, 3, 10, 3, 2, 9.5, 2, 3, 8, 3, 1 };
            var bridge = new double[] { 0, 1, 3, 10, 3, 2, 6, 2, 3, 8, 3, 1 };
            bool bridging;
            Assert.Equal(-1, kpo.divergence(crossing, 1, 9, 10, new List<peakMatches> { new peakMatches(3, 3) }, 0, out bridging));
            Assert.Equal(3, kpo.divergence(bridge, 1, 9, 10, new List<peakMatches> { new peakMatches(3, 3) }, 0, out bridging));
            Assert.True(bridging);
        }

        [Fact]
        public void ARepeatedBarIsRecomputedFromTheBarsBeforeIt()
        {
            var bars = Bars.Sample.Take(120).ToList();
            KPO Feed(KPO kpo, IEnumerable<Bar> series)
            {
                foreach (var b in series)
                {
                    // Each bar is numbered one past the bars the engine already holds.
                    int n = kpo.data.Count + 1;
                    kpo.loadData((float)b.Open, (float)b.High, (float)b.Low, (float)b.Close, n, n, b.Date);
                    kpo.kpo(n);
                }
                return kpo;
            }
            // The changed last bar keeps its date and open, but its high is 2 higher and its close
            // is 1.5 above the old high.
            var changed = new Bar { Date = bars.Last().Date, Open = bars.Last().Open, High = bars.Last().High + 2, Low = bars.Last().Low, Close = bars.Last().High + 1.5 };
            var repeated = Feed(Engine(), bars);
            // The last bar is sent again under the same number, 120. The result must match a fresh
            // engine that received the changed bar first time, and must differ from the unchanged
            // run.
            repeated.loadData((float)changed.Open, (float)changed.High, (float)changed.Low, (float)changed.Close, bars.Count, bars.Count, changed.Date);
            repeated.kpo(bars.Count);
            var fresh = Feed(Engine(), bars.Take(bars.Count - 1).Append(changed));
            Assert.Equal(fresh.kxpoval, repeated.kxpoval, 9);
            Assert.Equal(fresh.LocalVal, repeated.LocalVal, 9);
            Assert.NotEqual(Feed(Engine(), bars).kxpoval, repeated.kxpoval);
        }
    }
}
