/*
 * Runs the KRevAmounts study, checks the order of its four amounts, its refusal of a series
 * starting at bar 2, and that bars sharing a minute still yield numbers.
 */
using System.Linq;
using StudyRunner;
using Xunit;

namespace Tests
{
    public class RevAmountsTests
    {
        [Fact]
        public void ReversalAmountsRiseFromWarnToRev3()
        {
            var results = Runner.Run("KRevAmounts", Bars.Sample);
            // The first 60 bars are skipped; after that every bar must satisfy Warn > 0 and Warn
            // <= Rev1 <= Rev2 <= Rev3.
            Assert.All(results.Skip(60), r =>
            {
                Assert.True(r["Warn"] > 0);
                Assert.True(r["Warn"] <= r["Rev1"] && r["Rev1"] <= r["Rev2"] && r["Rev2"] <= r["Rev3"]);
            });
        }

        [Fact]
        public void AnInvalidBarInTheHistoryIsLeftOut()
        {
            Bars.LastBarsIgnore("KRevAmounts", Bars.Invalid);
        }

        [Fact]
        public void AFirstBarOtherThanOneIsRefused()
        {
            // loadData returns false when the first bar it gets is numbered 2.
            Assert.False(new REVS.RevAmounts(10, false).loadData(100, 101, 99, 100, 2, 2));
        }

        [Fact]
        public void BarsThatShareAMinuteAreKeptApart()
        {
            var bars = Bars.FromCloses(Enumerable.Range(0, 150).Select(i => 100 + 3 * System.Math.Sin(i / 6.0)));
            for (int i = 0; i < bars.Count; i++)
                bars[i].Date = bars[0].Date.AddSeconds(30 * i);
            Assert.False(double.IsNaN(Runner.Run("KRevAmounts", bars).Last()["Rev3"]));
            Assert.False(double.IsNaN(Runner.Run("KPermSto", bars).Last()["PermK"]));
        }
    }
}
