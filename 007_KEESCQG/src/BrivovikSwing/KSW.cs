using DATABAR;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivovikSwing
{
    /// <summary>
    /// Swing highs and lows over 0-based bars. A swing is confirmed once PivotSize counted bars
    /// follow it; swings alternate, and the codes give the swings reported on a bar, oldest first.
    /// </summary>
    internal class KSW
    {
        public List<DataBar> prices = new List<DataBar>();
        public int peakCode, StartBar, Start2Bar, Start3Bar;

        private int pivotSize;
        private bool useInsides;
        private List<bool> counted = new List<bool>();
        // Swings reported so far, oldest first: bar, kind (1 high, -1 low), bar that confirmed it.
        private List<int[]> swings = new List<int[]>();

        public KSW(int pivotSize, bool useInsides)
        {
            this.pivotSize = pivotSize;
            this.useInsides = useInsides;
        }

        public bool loadData(float open, float high, float low, float close, int barNum)
        {
            DataBar.loadData(prices, open, high, low, close, barNum, barNum, DateTime.MinValue);
            return true;
        }

        /// <summary>
        /// True when swings are confirmed at bar barNum: peakCode is low 1, high -1, high,low 2,
        /// low,high -2, high,low,high 3, low,high,low -3, and StartBar, Start2Bar, Start3Bar are
        /// the bars back from barNum to the newest, second and third of them.
        /// </summary>
        public bool runBrivovikSwing(int barNum)
        {
            peakCode = StartBar = Start2Bar = Start3Bar = 0;
            // A repeat of bar barNum starts again from the swings confirmed before it.
            swings.RemoveAll(s => s[2] >= barNum);
            counted.RemoveRange(Math.Min(barNum, counted.Count), counted.Count - Math.Min(barNum, counted.Count));
            while (counted.Count <= barNum)
            {
                int i = counted.Count, p = counted.LastIndexOf(true);
                counted.Add(useInsides || p < 0 || prices[i].High > prices[p].High || prices[i].Low < prices[p].Low);
            }
            // Counted bars up to barNum, newest first: the candidate has PivotSize of them on each side.
            var bars = Enumerable.Range(0, barNum + 1).Reverse().Where(i => counted[i]).Take(2 * pivotSize + 1).ToList();
            if (!counted[barNum] || bars.Count < 2 * pivotSize + 1)
            {
                return false;
            }
            int c = bars[pivotSize];
            var neighbours = bars.Where(i => i != c).ToList();
            bool high = neighbours.All(i => prices[c].High > prices[i].High);
            bool low = neighbours.All(i => prices[c].Low < prices[i].Low);
            var kinds = high && low ? (prices[c].Close >= prices[c].Open ? new[] { -1, 1 } : new[] { 1, -1 })
                : high ? new[] { 1 } : low ? new[] { -1 } : new int[0];

            var reported = new List<int[]>();
            foreach (int kind in kinds)
            {
                var last = swings.LastOrDefault();
                if (last != null && last[1] == kind)
                {
                    // Between two swings of one kind lies the opposite extreme.
                    int extreme = -1;
                    for (int i = last[0] + 1; i < c; i++)
                    {
                        if (counted[i] && (extreme < 0 || (kind == 1 ? prices[i].Low < prices[extreme].Low : prices[i].High > prices[extreme].High)))
                        {
                            extreme = i;
                        }
                    }
                    if (extreme >= 0)
                    {
                        reported.Add(new[] { extreme, -kind, barNum });
                        swings.Add(reported.Last());
                    }
                }
                reported.Add(new[] { c, kind, barNum });
                swings.Add(reported.Last());
            }
            int n = reported.Count;
            if (n == 0)
            {
                return false;
            }
            int newest = reported[n - 1][1];
            peakCode = n * (n == 3 ? newest : -newest);
            StartBar = barNum - reported[n - 1][0];
            Start2Bar = n > 1 ? barNum - reported[n - 2][0] : 0;
            Start3Bar = n > 2 ? barNum - reported[n - 3][0] : 0;
            return true;
        }
    }
}
