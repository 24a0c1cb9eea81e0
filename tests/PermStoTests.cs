/*
 * Runs the KPermSto study over sample bars and checks its output ranges, its fixed levels, and
 * that it leaves an invalid bar out.
 */
using System.Linq;
using StudyRunner;
using Xunit;

namespace Tests
{
    public class PermStoTests
    {
        [Fact]
        public void PermKAndPermDStayOnTheZeroToHundredScale()
        {
            var results = Runner.Run("KPermSto", Bars.Sample);
            // The first 54 bars are skipped before the range checks apply.
            Assert.All(results.Skip(54), r =>
            {
                Assert.InRange(r["PermK"], 0, 100);
                Assert.InRange(r["PermD"], 0, 100);
                Assert.Equal(85, r["OverBought"]);
                Assert.Equal(15, r["OverSold"]);
            });
            Assert.Contains(results, r => r["PermK"] > 80);
            Assert.Contains(results, r => r["PermK"] < 20);
        }

        [Fact]
        public void AnInvalidBarInTheHistoryIsLeftOut()
        {
            Bars.LastBarsIgnore("KPermSto", Bars.Invalid);
        }
    }
}
