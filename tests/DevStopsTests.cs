/*
 * Tests the KDevStops study at three levels. Runner.Run checks the order of the four stops and
 * that history is left out. DevStops_CQG.DevStopsOperator is given hand-built windows the way the
 * host sends them. STOPS.DevStops is fed bar by bar with loadData and kstop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CQG.Operators;
using StudyRunner;
using Xunit;

namespace Tests
{
    public class DevStopsTests
    {
        [Fact]
        public void StopsStepAwayFromPriceOnTheSideOppositeTheTrend()
        {
            var results = Runner.Run("KDevStops", Bars.Sample);
            var closes = Bars.Sample.Select(b => b.Close).ToList();
            int up = 0, down = 0;
            for (int t = 60; t < results.Count; t++)
            {
                // The 10-close and 21-close averages both end at bar t; starting at 60 keeps both
                // windows in range, and bars where the averages are within 0.001 are skipped.
                double fma = closes.Skip(t - 9).Take(10).Average(), sma = closes.Skip(t - 20).Take(21).Average();
                if (Math.Abs(fma - sma) < 0.001) continue;
                double[] stops = { results[t]["WarningStop"], results[t]["DevStop1"], results[t]["DevStop2"], results[t]["DevStop3"] };
                if (fma > sma)
                {
                    up++;
                    // When the fast average is above the slow one, the stops must fall in order
                    // from WarningStop to DevStop3; otherwise they must rise. Each side must be
                    // seen more than 20 times.
                    Assert.True(stops[0] > stops[1] && stops[1] > stops[2] && stops[2] > stops[3], "bar " + t);
                }
                else
                {
                    down++;
                    Assert.True(stops[0] < stops[1] && stops[1] < stops[2] && stops[2] < stops[3], "bar " + t);
                }
            }
            Assert.True(up > 20 && down > 20);
        }

        [Fact]
        public void AnInvalidBarInTheHistoryIsLeftOut()
        {
            Bars.LastBarsIgnore("KDevStops", Bars.Invalid);
        }

        [Fact]
        public void TheFormingBarSentAgainUpdatesItsRecord()
        {
            // The host's first call ends at the forming bar, which it sends again as it changes.
            string Run(bool sendAgain)
            {
                var op = new DevStops_CQG.DevStopsOperator();
                // The parameters are the definition's defaults as strings, as Runner.Run builds
                // them; lookback is the length of each window.
                int lookback = op.Initialize(Runner.FindStudy("KDevStops").Parameters.ToDictionary(p => p.Name, p => Convert.ToString(p.DefaultValue)), null);
                IDeepCloneable state = null;
                var outputs = new double[4];
                // The second run sends the window ending at bar lookback - 1 twice before moving
                // on to bar lookback; state and outputs carry over from call to call.
                foreach (int t in sendAgain ? new[] { lookback - 1, lookback - 1, lookback } : new[] { lookback - 1, lookback })
                {
                    var window = Bars.Sample.Skip(t - lookback + 1).Take(lookback).ToList();
                    IList<double> Input(Func<Bar, double> value) => window.Select(value).ToList();
                    // Eleven inputs in signature order: open, high, low, close, month, day, year,
                    // hour, minute, minutes since 1900, and a constant 0.
                    var inputs = new[] { Input(b => b.Open), Input(b => b.High), Input(b => b.Low), Input(b => b.Close),
                        Input(b => b.Date.Month), Input(b => b.Date.Day), Input(b => b.Date.Year), Input(b => b.Date.Hour), Input(b => b.Date.Minute),
                        Input(b => (b.Date - new DateTime(1900, 1, 1)).TotalMinutes), Input(b => 0) };
                    // Unlike Runner.RunOperator, this passes state back without deep-cloning it.
                    op.Calculate(inputs, outputs, ref state, new List<object>());
                }
                return string.Join(" ", outputs);
            }
            Assert.Equal(Run(false), Run(true));
        }

        [Fact]
        public void AGapBarsRangeIsCappedAtOneAndThreeQuartersTheAverage()
        {
            var stops = new STOPS.DevStops(5, 21, 10, false);
            // With wick 0.2, the first 20 bars each span 0.4, and the last spans 99.8 to 110.2,
            // which is 10.4, or 26 times as much.
            var bars = Bars.FromCloses(Enumerable.Repeat(100.0, 20).Append(110.0));
            for (int i = 0; i < bars.Count; i++)
            {
                stops.loadData((float)bars[i].Open, (float)bars[i].High, (float)bars[i].Low, (float)bars[i].Close, i + 1, i + 1, bars[i].Date);
                stops.kstop(i + 1);
            }
            Assert.Equal(stops.data[19].Satr3 * 1.75f, stops.data[20].Strd3, 4);
        }

        [Fact]
        public void ASettingThatDoesNotParseStopsTheStudy()
        {
            // Assert.Throws needs the exact type Exception, not a subclass, with this message.
            var error = Assert.Throws<Exception>(() => Runner.Run("KDevStops", Bars.Sample, new Dictionary<string, string> { ["Dev1"] = "abc" }));
            Assert.Equal("Dev1 cannot be parsed", error.Message);
        }
    }
}
