/*
 * Runs the KPermFunc study over sample bars and drives PermFunctionV95 directly with synthetic
 * closes to pin down its codes. Each bar is loaded with a high and low 0.5 away from the close.
 */
using System.Linq;
using StudyRunner;
using Xunit;

namespace Tests
{
    public class PermFuncTests
    {
        [Fact]
        public void LongAndShortPermissionAreOneOrZeroAndNeverBothOne()
        {
            var results = Runner.Run("KPermFunc", Bars.Sample);
            // The first 26 bars are skipped, matching the 26 bars on which permls96C returns -42
            // in the test below.
            Assert.All(results.Skip(26), r =>
            {
                Assert.Contains(r["LongPerm"], new[] { 0.0, 1.0 });
                Assert.Contains(r["ShortPerm"], new[] { 0.0, 1.0 });
                // Long and short permission may both be 0, but they may never both be 1.
                Assert.False(r["LongPerm"] == 1 && r["ShortPerm"] == 1);
            });
            Assert.Contains(results, r => r["LongPerm"] == 1);
            Assert.Contains(results, r => r["ShortPerm"] == 1);
        }

        [Fact]
        public void AnInvalidBarInTheHistoryIsLeftOut()
        {
            Bars.LastBarsIgnore("KPermFunc", Bars.Invalid);
        }

        [Fact]
        public void CodesWaitForTheWindowThenMarkHighAndLowPermission()
        {
            int Last(double[] closes)
            {
                var perm = new IxmeVan.PermFunctionV95(3, 9, 85, 15, 2);
                int code = 0;
                for (int i = 0; i < closes.Length; i++)
                {
                    perm.loadData((float)closes[i] + 0.5f, (float)closes[i] - 0.5f, (float)closes[i], i + 1);
                    code = perm.permls96C(i + 1);
                    if (i < 26) Assert.Equal(-42, code);
                }
                return code;
            }
            // Closes rising by 1 a bar end on code 1, and closes falling by 1 end on -1. Thirty
            // falling bars followed by ten bars rising 2 a bar end on code 2.
            Assert.Equal(1, Last(Enumerable.Range(0, 40).Select(i => 100.0 + i).ToArray()));
            Assert.Equal(-1, Last(Enumerable.Range(0, 40).Select(i => 100.0 - i).ToArray()));
            Assert.Equal(2, Last(Enumerable.Range(0, 40).Select(i => i < 30 ? 100.0 - i : 70.0 + 2 * (i - 30)).ToArray()));
        }
    }
}
