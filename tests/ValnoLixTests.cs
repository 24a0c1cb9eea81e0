/*
 * Tests the KCD oscillator in the ValnoLix study, both through Runner on sample bars and directly
 * on two synthetic close series. Engine fixes short cycles and exposes the peak threshold and
 * minimum settings, and Run collects values only from bars that kcd computes. The direct tests
 * check KCD against KPO fed the same bars, and check when peak, peak-out and KCD peak marks
 * appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CQG.Operators.Primitives;
using DalraTra;
using StudyRunner;
using ValnoLix;
using Xunit;

namespace Tests
{
    public class ValnoLixTests
    {
        // The operator's own settings, with short cycles so that a few bars suffice.
        static KCD Engine(float peakFixed = 90, float peakStdDev = 2, double minMomValue = 15)
        {
            // Only peakStdDev, peakFixed and minMomValue vary between tests.
            return new KCD(1, true, 0, 2, 4, 20, 2, 55, 0.01f, 50, 100f, peakStdDev, peakFixed, 2, 0, minMomValue, true, 2, true);
        }

        /// <summary>
        /// Two sines, of amplitude 5 and 2, give 120 closes with swings of mixed size.
        /// </summary>
        static readonly List<double> Swings = Enumerable.Range(0, 120).Select(i => 100 + 5 * Math.Sin(i / 4.0) + 2 * Math.Sin(i / 1.7)).ToList();

        /// <summary>
        /// Feeds one bar per close and gives back, for each bar computed, its KCD value and marks.
        /// </summary>
        static List<(double kcd, bool peak, bool peakOut, int kcdPeak)> Run(KCD kcd, IList<double> closes)
        {
            var bars = new List<(double, bool, bool, int)>();
            for (int i = 0; i < closes.Count; i++)
            {
                // Each bar's high and low sit 0.3 from the close, and the date is fixed.
                kcd.loadData((float)closes[i], (float)closes[i] + 0.3f, (float)closes[i] - 0.3f, (float)closes[i], i + 1, i + 1, DateTime.MinValue);
                // Only computed bars are added, so a list index counts computed bars, not bar
                // numbers.
                if (kcd.kcd(i + 1))
                    bars.Add((kcd.kxkcdval, kcd.HPeak, kcd.PeakOut, kcd.KcdMP));
            }
            return bars;
        }

        [Fact]
        public void DrawsTheKcdHistogramAndItsMarks()
        {
            var results = Runner.Run("ValnoLix", Bars.Sample);
            // The first 67 bars are skipped before KCD_Divergence must be a number.
            Assert.All(results.Skip(67), r => Assert.False(double.IsNaN(r["KCD_Divergence"])));
            var primitives = results.SelectMany(r => r.Primitives).ToList();
            Assert.Contains(primitives, p => p is SymbolPrimitive s && s.Symbol == SymbolType.DownTriangle);
            Assert.Contains(primitives, p => p is LinePrimitive l && l.Pen.Color == System.Drawing.Color.Magenta);
            Assert.Contains(primitives, p => p is TextPrimitive t && t.Text == "K");
            Assert.Contains(primitives, p => p is LinePrimitive l && l.Pen.Color == System.Drawing.Color.Red);
        }

        [Fact]
        public void PeakFilterIsTheSmallestPeakMarked()
        {
            // With PeakFilter at 1000, no peak reaches it, so no symbol is drawn.
            var marks = Runner.Run("ValnoLix", Bars.Sample, new Dictionary<string, string> { ["PeakFilter"] = "1000" }).SelectMany(r => r.Primitives);
            Assert.DoesNotContain(marks, p => p is SymbolPrimitive);
        }

        [Fact]
        public void AnInvalidBarOrABarInTheSameMinuteAsTheNextIsLeftOutOfTheHistory()
        {
            Bars.LastBarsIgnore("ValnoLix", Bars.Invalid);
            Bars.LastBarsIgnore("ValnoLix", Bars.InBar10sMinute);
        }

        [Fact]
        public void KcdIsTheOscillatorLessItsShortCycleAverage()
        {
            // Built with the same cycle settings as Engine, so its values line up with KCD's bar
            // for bar.
            var kpo = new KPO(1, true, 0, 2, 4, 20, 2, 55, 0.01f, 50, 100f, 2, 0, 90, 2, 0, true, 2, true);
            var kcd = Engine();
            for (int i = 0; i < Swings.Count; i++)
            {
                float c = (float)Swings[i];
                kpo.loadData(c, c + 0.3f, c - 0.3f, c, i + 1, i + 1, DateTime.MinValue);
                kcd.loadData(c, c + 0.3f, c - 0.3f, c, i + 1, i + 1, DateTime.MinValue);
                if (kcd.kcd(i + 1))
                {
                    kpo.kpo(i + 1);
                    // Takes the last four kpoValues from index max(4, i - 3) to i: at i = 10 that
                    // is indices 7 to 10, at i = 5 only 4 and 5.
                    var recent = kpo.kpoValues.Skip(Math.Max(4, i - 3)).Take(i + 1 - Math.Max(4, i - 3));
                    Assert.Equal(kpo.kxpoval - recent.Average(), kcd.kxkcdval, 9);
                }
            }
        }

        [Fact]
        public void APeakSmallerThanTheMinimumValueIsNoPeak()
        {
            var bars = Run(Engine(), Swings);
            Assert.Contains(bars, b => b.peak);
            double largest = bars.Max(b => Math.Abs(b.kcd));
            // With the minimum above the largest absolute KCD value, no bar can be marked as a
            // peak.
            Assert.DoesNotContain(Run(Engine(minMomValue: largest + 1), Swings), b => b.peak);
        }

        [Fact]
        public void APeakOutIsTheBarThatCrossesTheThreshold()
        {
            // A huge PeakStdDev leaves PeakFixed as the threshold.
            var bars = Run(Engine(peakFixed: 60, peakStdDev: 1000), Swings);
            // Indices count computed bars; a crossing is a bar above 60 in absolute value whose
            // previous computed bar was not.
            var crossings = Enumerable.Range(1, bars.Count - 1).Where(i => Math.Abs(bars[i].kcd) > 60 && Math.Abs(bars[i - 1].kcd) <= 60).ToList();
            Assert.NotEmpty(crossings);
            Assert.Equal(crossings, Enumerable.Range(0, bars.Count).Where(i => bars[i].peakOut));
        }

        [Fact]
        public void AKcdPeakNeedsAPriceSwingWithinTolerance()
        {
            Assert.Contains(Run(Engine(peakFixed: 1, minMomValue: 0), Swings), b => b.kcdPeak == 1);
            // Price rising at a changing pace: momentum peaks, but no price swing anywhere.
            var rising = Enumerable.Range(0, 120).Select(i => 100 + i + 0.8 * Math.Sin(i / 2.0)).ToList();
            var bars = Run(Engine(peakFixed: 1, minMomValue: 0), rising);
            Assert.Contains(bars, b => b.peak && Math.Abs(b.kcd) > 1);
            Assert.All(bars, b => Assert.Equal(-1, b.kcdPeak));
        }
    }
}
