using DATABAR;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraTra
{
    /// <summary>
    /// Peak oscillator: how far this bar's high and low reach from the lows and highs ShortCycle to
    /// LongCycle bars back, in units of the return volatility, with its peak-out line, momentum
    /// peaks, peak-outs and divergences against price swings. Bar numbers are 1-based; the lists
    /// are indexed by bar number minus one. The peak, swing and divergence rules take the series
    /// they work on, so KCD runs them on its own series.
    /// </summary>
    internal class KPO
    {
        public List<DataBar> data = new List<DataBar>();
        /// <summary>
        /// kxpoval of each computed bar, NaN before the first.
        /// </summary>
        public List<double> kpoValues = new List<double>();
        private List<double> lineValues = new List<double>();
        private List<double> raw = new List<double>();
        private List<peakMatches> highMatches = new List<peakMatches>();
        private List<peakMatches> lowMatches = new List<peakMatches>();
        private int lastComputed;

        private int pivotSize, bridgePeaks, bridgePivot, shortCycle, longCycle, tolerance, numBars, sensitivity, percent, bridgeFilter, maxBridgingPeaks;
        private bool considerInsides, useOutsideRule, useBridgeRules;
        private float slopeFilter, lineOfSight, peakStdDev, peakFixed;
        private double minHistoValue;

        public double kxpoval, LocalVal, HPeakValue;
        public int PeakOutHisto, DivergeHStart, DivergeHEnd;
        public bool HPeak, NegD, PosD, IsBridging;

        public KPO(int pivotSize, bool considerInsides, int bridgePeaks, int bridgePivot, int shortCycle, int longCycle,
            int tolerance, int numBars, float slopeFilter, int sensitivity, float lineOfSight, float peakStdDev, int percent,
            float peakFixed, int bridgeFilter, double minHistoValue, bool useOutsideRule, int maxBridgingPeaks, bool useBridgeRules)
        {
            this.pivotSize = pivotSize; this.considerInsides = considerInsides; this.bridgePeaks = bridgePeaks;
            this.bridgePivot = bridgePivot; this.shortCycle = shortCycle; this.longCycle = longCycle;
            this.tolerance = tolerance; this.numBars = numBars; this.slopeFilter = slopeFilter;
            this.sensitivity = sensitivity; this.lineOfSight = lineOfSight; this.peakStdDev = peakStdDev;
            this.percent = percent; this.peakFixed = peakFixed; this.bridgeFilter = bridgeFilter;
            this.minHistoValue = minHistoValue; this.useOutsideRule = useOutsideRule;
            this.maxBridgingPeaks = maxBridgingPeaks; this.useBridgeRules = useBridgeRules;
        }

        public bool loadData(float open, float high, float low, float close, int barNum, int date, DateTime date2)
        {
            DataBar.loadData(data, open, high, low, close, barNum, date, date2);
            return true;
        }

        /// <summary>
        /// Computes bar barNum, first any earlier loaded bar not yet computed; false until barNum is
        /// past ShortCycle.
        /// </summary>
        public bool kpo(int barNum)
        {
            if (barNum <= shortCycle)
            {
                return false;
            }
            lastComputed = computeUpTo(barNum, lastComputed, shortCycle, compute);
            return true;
        }

        /// <summary>
        /// Computes (by 0-based index) each bar past ShortCycle and lastComputed that comes before
        /// barNum, then barNum itself; returns the new last computed bar number.
        /// </summary>
        internal static int computeUpTo(int barNum, int lastComputed, int shortCycle, Action<int> compute)
        {
            for (int b = Math.Max(lastComputed + 1, shortCycle + 1); b < barNum; b++)
            {
                compute(b - 1);
            }
            compute(barNum - 1);
            return Math.Max(lastComputed, barNum);
        }

        private void compute(int b)
        {
            HPeak = NegD = PosD = IsBridging = false;
            PeakOutHisto = -1;
            grow(b, kpoValues, lineValues, raw);
            // A repeat of bar b starts again from the matches confirmed before it.
            highMatches.RemoveAll(x => x.MomentumPeakIndex + pivotSize >= b);
            lowMatches.RemoveAll(x => x.MomentumPeakIndex + pivotSize >= b);

            int first = Math.Max(1, b - longCycle + 1);
            double v = deviation(Enumerable.Range(first, b - first + 1).Select(i => Math.Log(data[i].Close / data[i - 1].Close)));
            double up = double.MinValue, down = double.MinValue;
            for (int n = shortCycle; n <= Math.Min(longCycle, b); n++)
            {
                up = Math.Max(up, Math.Log(data[b].High / data[b - n].Low) / (v * Math.Sqrt(n)));
                down = Math.Max(down, Math.Log(data[b - n].High / data[b].Low) / (v * Math.Sqrt(n)));
            }
            raw[b] = v == 0 ? 0 : up - down;
            kxpoval = sensitivity * last(raw, b, 3).Average();
            kpoValues[b] = kxpoval;

            var recent = last(kpoValues, b, numBars).Select(Math.Abs).ToList();
            var all = last(kpoValues, b, b + 1).Select(Math.Abs).OrderBy(x => x).ToList();
            double percentile = all[Math.Min(all.Count - 1, Math.Max(0, (int)Math.Ceiling(percent / 100.0 * all.Count) - 1))];
            LocalVal = Math.Sign(kxpoval) * Math.Min(peakFixed, Math.Max(recent.Average() + peakStdDev * deviation(recent), percentile));
            lineValues[b] = LocalVal;

            int m = b - pivotSize;
            int side = momentumPeak(kpoValues, m, pivotSize, minHistoValue);
            if (side == 0)
            {
                return;
            }
            HPeak = true;
            HPeakValue = kpoValues[m];
            if (Math.Abs(kpoValues[m]) > Math.Abs(lineValues[m]))
            {
                PeakOutHisto = b - m;
            }
            bool bridging;
            int m1 = divergence(kpoValues, side, m, b, side == 1 ? highMatches : lowMatches, minHistoValue, out bridging);
            if (m1 >= 0)
            {
                NegD = side == 1; PosD = side == -1; IsBridging = bridging;
                DivergeHStart = m1 + 1; DivergeHEnd = m + 1;
            }
        }

        /// <summary>
        /// 1 when series[m] is a momentum peak above zero, -1 a trough below zero, else 0: not
        /// passed by the pivot values before it, beyond the pivot values after it, at least
        /// minValue in size, and beyond its neighbours by at least SlopeFilter of its size.
        /// </summary>
        internal int momentumPeak(IList<double> series, int m, int pivot, double minValue)
        {
            if (m - pivot < 0 || m + pivot >= series.Count || !(Math.Abs(series[m]) >= minValue))
            {
                return 0;
            }
            int side = Math.Sign(series[m]);
            double value = side * series[m];
            for (int k = 1; k <= pivot; k++)
            {
                double before = side * series[m - k], after = side * series[m + k];
                if (!(value >= before && value > after && value - Math.Max(before, after) >= slopeFilter * value))
                {
                    return 0;
                }
            }
            return side;
        }

        /// <summary>
        /// The price swing of the side (1 high, -1 low) nearest to bar m within Tolerance bars,
        /// using bars up to last; -1 when there is none.
        /// </summary>
        internal int matchSwing(int m, int side, int last)
        {
            for (int d = 0; d <= tolerance; d++)
            {
                foreach (int s in new[] { m - d, m + d })
                {
                    if (s >= 0 && s <= last && priceSwing(s, side, last) && (useOutsideRule || !priceSwing(s, -side, last)))
                    {
                        return s;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Bar s's high (side 1) or low (side -1) is beyond that of the PivotSize bars on each side;
        /// inside bars are no neighbours unless ConsiderInsides.
        /// </summary>
        private bool priceSwing(int s, int side, int last)
        {
            foreach (int step in new[] { -1, 1 })
            {
                int counted = 0;
                for (int i = s + step; i >= 0 && i <= last && counted < pivotSize; i += step)
                {
                    if (!considerInsides && i > 0 && data[i].High <= data[i - 1].High && data[i].Low >= data[i - 1].Low)
                    {
                        continue;
                    }
                    if (side == 1 ? data[s].High <= data[i].High : data[s].Low >= data[i].Low)
                    {
                        return false;
                    }
                    counted++;
                }
                if (counted < pivotSize)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matches momentum peak m2 of the side, confirmed at bar last, to a price swing and keeps
        /// the match; returns the earlier match's momentum bar m1 when the two diverge (price
        /// further out, momentum not), the series keeps a line of sight between them and no more
        /// than MaxBridgingPeaks peaks lie between; else -1. bridging: more than BridgePeaks lie
        /// between, with UseBridgeRules.
        /// </summary>
        internal int divergence(IList<double> series, int side, int m2, int last, List<peakMatches> matches, double minValue, out bool bridging)
        {
            bridging = false;
            int s2 = matchSwing(m2, side, last);
            if (s2 < 0)
            {
                return -1;
            }
            var earlier = matches.LastOrDefault(x => m2 - x.MomentumPeakIndex >= bridgeFilter && m2 - x.MomentumPeakIndex <= numBars);
            matches.Add(new peakMatches(s2, m2));
            if (earlier == null)
            {
                return -1;
            }
            int m1 = earlier.MomentumPeakIndex, s1 = earlier.PricePeakIndex;
            bool priceFurther = side == 1 ? data[s2].High > data[s1].High : data[s2].Low < data[s1].Low;
            if (!priceFurther || !(side * series[m2] < side * series[m1]))
            {
                return -1;
            }
            int bridges = 0;
            for (int i = m1 + 1; i < m2; i++)
            {
                double line = series[m1] + (series[m2] - series[m1]) * (i - m1) / (m2 - m1);
                if (side * (series[i] - line) > (100 - lineOfSight) / 100 * Math.Abs(line))
                {
                    return -1;
                }
                if (momentumPeak(series, i, bridgePivot, minValue) == side)
                {
                    bridges++;
                }
            }
            if (bridges > maxBridgingPeaks)
            {
                return -1;
            }
            bridging = useBridgeRules && bridges > bridgePeaks;
            return m1;
        }

        /// <summary>
        /// Extends each list with NaN up to index b.
        /// </summary>
        internal static void grow(int b, params List<double>[] lists)
        {
            foreach (var list in lists)
            {
                while (list.Count <= b)
                {
                    list.Add(double.NaN);
                }
            }
        }

        /// <summary>
        /// The computed values among the count values ending at index b.
        /// </summary>
        internal static IEnumerable<double> last(List<double> values, int b, int count)
        {
            int first = Math.Max(0, b - count + 1);
            return values.Skip(first).Take(b - first + 1).Where(x => !double.IsNaN(x));
        }

        /// <summary>
        /// Population standard deviation; 0 for no values.
        /// </summary>
        internal static double deviation(IEnumerable<double> values)
        {
            var list = values.ToList();
            if (list.Count == 0)
            {
                return 0;
            }
            double mean = list.Average();
            return Math.Sqrt(list.Sum(x => (x - mean) * (x - mean)) / list.Count);
        }
    }
}
