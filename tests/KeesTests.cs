/*
 * Tests the KSW swing engine and the KEES signal engine by feeding them hand-built bars directly,
 * and also run the CyreLio study end to end through Runner. Bars are arrays of high, low, open and
 * close. B builds them, and Mirror flips them so that each long case can be checked as a short
 * one. Engine builds a KEES with fixed settings, and Fed loads every bar before calling kees once,
 * so the flags it reads belong to the last bar. The repeat test steps two engines bar by bar and
 * compares their flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivovikSwing;
using CQG.Operators.Primitives;
using CyreLio;
using StudyRunner;
using Xunit;

namespace Tests
{
    public class KeesTests
    {
        /// <summary>
        /// Feeds bars given as (high, low, open, close) to a swing engine and gives back, per bar,
        /// the peak code and the bars back to the newest, second and third swing.
        /// </summary>
        static List<int[]> Swings(bool useInsides, params double[][] bars)
        {
            // Bars are numbered from 0 here, unlike Fed and Step, which number them from 1.
            var ksw = new KSW(1, useInsides);
            var codes = new List<int[]>();
            for (int i = 0; i < bars.Length; i++)
            {
                // The stored order is high, low, open, close, but loadData takes open, high, low,
                // close, hence indices 2, 0, 1, 3.
                ksw.loadData((float)bars[i][2], (float)bars[i][0], (float)bars[i][1], (float)bars[i][3], i);
                // A null entry keeps the list index equal to the bar index, so tests can index by
                // bar and assert Null where no swing was reported.
                codes.Add(ksw.runBrivovikSwing(i) ? new[] { ksw.peakCode, ksw.StartBar, ksw.Start2Bar, ksw.Start3Bar } : null);
            }
            return codes;
        }

        static double[] B(double high, double low, double open = double.NaN, double close = double.NaN)
        {
            // An omitted open or close becomes the bar's midpoint: B(10, 5) gives {10, 5, 7.5,
            // 7.5}.
            return new[] { high, low, double.IsNaN(open) ? (high + low) / 2 : open, double.IsNaN(close) ? (high + low) / 2 : close };
        }

        static double[][] Mirror(double[][] bars)
        {
            // Reflecting each price about 10 swaps high and low: B(10, 4) becomes {16, 10, 12.5,
            // 12.5}, so a low of 4 turns into a high of 16 and the expected codes change sign.
            return bars.Select(b => new[] { 20 - b[1], 20 - b[0], 20 - b[2], 20 - b[3] }).ToArray();
        }

        static KEES Engine(bool outsideReversal = true, bool outsideSame = true, bool r3rdClass = false)
        {
            // Only the fifth and the last two arguments vary; all the other settings stay fixed
            // for every test that uses this helper.
            return new KEES(1, 9, 3, 1, r3rdClass, 5, false, true, 5, 1, false, outsideReversal, outsideSame);
        }

        static KEES Fed(KEES kees, double[][] bars, int pullBackBars = 2, bool usePermission = false)
        {
            for (int i = 0; i < bars.Length; i++)
                kees.loadData((float)bars[i][2], (float)bars[i][0], (float)bars[i][1], (float)bars[i][3], i + 1, i + 1);
            kees.kees(bars.Length, pullBackBars, usePermission);
            return kees;
        }

        [Fact]
        public void DrawsEntryLettersAndPermissionTriangles()
        {
            var results = Runner.Run("CyreLio", Bars.Sample);
            Assert.Equal(Bars.Sample.Count, results.Count);
            var primitives = results.SelectMany(r => r.Primitives).ToList();
            Assert.Contains(primitives, p => p is TextPrimitive t && t.Text == "L");
            Assert.Contains(primitives, p => p is TextPrimitive t && t.Text == "S");
            Assert.Contains(primitives, p => p is SymbolPrimitive s && s.Symbol == SymbolType.TriangleUp);
            Assert.Contains(primitives, p => p is SymbolPrimitive s && s.Symbol == SymbolType.TriangleUpFilled);
            // Setting Dots to 0 must remove every symbol primitive, the permission triangles
            // included.
            Assert.Empty(Runner.Run("CyreLio", Bars.Sample, new Dictionary<string, string> { ["Dots"] = "0" })
                .SelectMany(r => r.Primitives).OfType<SymbolPrimitive>());
        }

        [Fact]
        public void AnInvalidBarOrABarInTheSameMinuteAsTheNextIsLeftOutOfTheHistory()
        {
            Bars.LastBarsIgnore("CyreLio", Bars.Invalid);
            Bars.LastBarsIgnore("CyreLio", Bars.InBar10sMinute);
        }

        [Fact]
        public void PeakCodesListTheSwingsConfirmedOnABarOldestFirst()
        {
            // Flat highs: lows at bars 1 and 3, so the high between them is reported before the second.
            var lows = new[] { B(10, 5), B(10, 4), B(10, 5), B(10, 4.5), B(10, 5) };
            // At bar 2 the low of 4 at bar 1 is confirmed one bar back; at bar 4 the code is 2,
            // with the newest swing 1 back and the one before it 2 back.
            Assert.Equal(new[] { 1, 1, 0, 0 }, Swings(true, lows)[2]);
            Assert.Equal(new[] { 2, 1, 2, 0 }, Swings(true, lows)[4]);
            Assert.Equal(new[] { -1, 1, 0, 0 }, Swings(true, Mirror(lows))[2]);
            Assert.Equal(new[] { -2, 1, 2, 0 }, Swings(true, Mirror(lows))[4]);
            // An outside bar closing up after a low: low first, so the high between goes before it.
            var outside = new[] { B(10, 5), B(10, 4), B(10, 5), B(12, 3, 4, 11), B(10, 5) };
            // Bar 3 (high 12, low 3) is outside bar 2, so three swings are reported at bar 4, at
            // 1, 1 and 2 bars back.
            Assert.Equal(new[] { 3, 1, 1, 2 }, Swings(true, outside)[4]);
            Assert.Equal(new[] { -3, 1, 1, 2 }, Swings(true, Mirror(outside))[4]);
        }

        [Fact]
        public void AnInsideBarIsSkippedUnlessInsidesAreUsed()
        {
            // Bar 2 (11, 7) lies inside bar 1 (12, 6), and bar 3 breaks below both.
            var bars = new[] { B(10, 5), B(12, 6), B(11, 7), B(9, 4) };
            Assert.Equal(new[] { -1, 1, 0, 0 }, Swings(true, bars)[2]);
            Assert.Null(Swings(false, bars)[2]);
            // Without insides, bar 2 reports nothing and the same high at bar 1 shows up a bar
            // later, now 2 bars back.
            Assert.Equal(new[] { -1, 2, 0, 0 }, Swings(false, bars)[3]);
        }

        [Fact]
        public void PermissionClassesFollowTheCodeAndTheOneBeforeIt()
        {
            // Two sine waves over 400 bars make swings of several sizes, so all six permission
            // classes turn up, as checked at the end.
            var closes = Enumerable.Range(0, 400).Select(i => 100 + 10 * Math.Sin(i / 15.0) + 4 * Math.Sin(i / 4.0)).ToList();
            var perm = new IxmeVan.PermFunctionV95(3, 9, 85, 15, 2);
            var kees = new KEES(1, 9, 3, 1, true, 5, false, true, 5, 1, false, true, true);
            int lastNon2 = 0, lastNonMinus2 = 0;
            var seen = new HashSet<string>();
            for (int i = 0; i < closes.Count; i++)
            {
                float c = (float)closes[i];
                perm.loadData(c + 0.5f, c - 0.5f, c, i + 1);
                kees.loadData(c, c + 0.5f, c - 0.5f, c, i + 1, i + 1);
                int code = perm.permls96C(i + 1);
                // Bars that kees skips also skip the tracker updates below, so the previous code
                // is taken only from bars that were computed.
                if (!kees.kees(i + 1, 2, true)) continue;
                Assert.Equal(code == 1, kees.lperm1);
                // A code of 2 falls in class 2 only when the last code other than 2 was -1;
                // otherwise it falls in class 3.
                Assert.Equal(code == 2 && lastNon2 == -1, kees.lperm2);
                Assert.Equal(code == 2 && lastNon2 != -1, kees.lperm3);
                Assert.Equal(code == -1, kees.sperm1);
                Assert.Equal(code == -2 && lastNonMinus2 == 1, kees.sperm2);
                Assert.Equal(code == -2 && lastNonMinus2 != 1, kees.sperm3);
                // The trackers are updated after the asserts, so each bar is checked against the
                // codes of earlier bars.
                if (code != 2) lastNon2 = code;
                if (code != -2) lastNonMinus2 = code;
                foreach (var (name, on) in new[] { ("l1", kees.lperm1), ("l2", kees.lperm2), ("l3", kees.lperm3), ("s1", kees.sperm1), ("s2", kees.sperm2), ("s3", kees.sperm3) })
                    if (on) seen.Add(name);
            }
            Assert.Equal(6, seen.Count);
        }

        [Fact]
        public void AShortPullBackGivesNoSignalUnlessTheLowIsAPinBar()
        {
            // Bar 2 pulls back to a low of 7 and closes at 7.5 near that low; bar 3 closes up.
            var bars = new[] { B(10, 8, 9, 9), B(11, 9, 9, 10), B(10.5, 7, 8, 7.5), B(10.8, 8, 8, 10) };
            Assert.False(Fed(Engine(), bars).lSIG_81);
            // A one-bar pull-back requirement lets the same bars give a long signal.
            Assert.True(Fed(Engine(), bars, pullBackBars: 1).lSIG_81);
            // Opening and closing at 10.3, near the high of 10.5, turns bar 2 into a pin bar, and
            // the default two-bar requirement then gives a signal.
            bars[2] = B(10.5, 7, 10.3, 10.3);
            Assert.True(Fed(Engine(), bars).lSIG_81);
        }

        [Fact]
        public void OutsideBarSignalsFollowTheirSettings()
        {
            // A swing low at bar 1, then an outside bar closing up after a down bar.
            var reversal = new[] { B(10, 8, 9, 9), B(9, 6, 8.5, 8), B(9.5, 7, 9, 7.5), B(10, 6.5, 7, 9) };
            Assert.True(Fed(Engine(), reversal).lSIG_81);
            Assert.False(Fed(Engine(outsideReversal: false), reversal).lSIG_81);
            // The same after an up bar.
            reversal[2] = B(9.5, 7, 8, 8.5);
            Assert.True(Fed(Engine(outsideReversal: false), reversal).lSIG_81);
            Assert.False(Fed(Engine(outsideSame: false), reversal).lSIG_81);
        }

        [Fact]
        public void ARepeatedBarIsRecomputedFromTheBarsBeforeIt()
        {
            var bars = Bars.Sample.Take(206).Select(b => B(b.High, b.Low, b.Open, b.Close)).ToArray();
            // Bar 200 (a short signal as first sent) is sent again as a small bar inside the one before.
            var changed = bars.Select(b => (double[])b.Clone()).ToArray();
            // Index 199 is bar 200; it becomes a bar 0.05 inside both ends of bar 199, opening
            // near the low and closing near the high.
            changed[199] = B(bars[198][0] - 0.05, bars[198][1] + 0.05, bars[198][1] + 0.1, bars[198][0] - 0.1);
            // Joins eight flags into one string, so a whole bar's state can be compared in one
            // assert.
            string Step(KEES kees, double[] bar, int n)
            {
                kees.loadData((float)bar[2], (float)bar[0], (float)bar[1], (float)bar[3], n, n);
                kees.kees(n, 2, true);
                return string.Join(",", kees.lSIG_81, kees.sSIG_81, kees.lbuy, kees.sbuy, kees.lperm1, kees.lperm2, kees.sperm1, kees.sperm2);
            }
            KEES repeated = Engine(), fresh = Engine();
            for (int i = 0; i < 200; i++)
                Step(repeated, bars[i], i + 1);
            Assert.True(repeated.sSIG_81);
            // Bar 200 is sent a second time under the same number, followed by changed bars 201 to
            // 206, giving seven results.
            var afterRepeat = Enumerable.Range(199, 7).Select(i => Step(repeated, changed[i], i + 1)).ToList();
            // A fresh engine that gets the changed bars from the start must give the same results
            // for bars 200 to 206.
            Assert.Equal(Enumerable.Range(0, 206).Select(i => Step(fresh, changed[i], i + 1)).ToList().Skip(199), afterRepeat);
        }
    }
}
