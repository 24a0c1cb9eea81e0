using System;
using System.Collections.Generic;
using System.Linq;
using DalraTra;

namespace ValnoLix
{
    /// <summary>
    /// KCD: the peak oscillator less its ShortCycle average, with its threshold, histogram peaks,
    /// peak-outs, KCD peaks and divergences. The oscillator and the peak, swing and divergence
    /// rules are those of a KPO built from the same settings, run here on the KCD series. Bar
    /// numbers are 1-based; the lists are indexed by bar number minus one.
    /// </summary>
    internal class KCD
    {
        private KPO mKPO;
        private List<double> kcdValues = new List<double>();
        private List<double> thresholds = new List<double>();
        private List<double> deviations = new List<double>();
        private List<DalraTra.peakMatches> highMatches = new List<DalraTra.peakMatches>();
        private List<DalraTra.peakMatches> lowMatches = new List<DalraTra.peakMatches>();
        private int lastComputed;

        private int pivotSize, shortCycle, numBars;
        private float peakStdDev, peakFixed;
        private double minMomStdDev, minMomValue;

        public double kxkcdval;
        public int KcdMP, DivergeHStart, DivergeHEnd;
        public bool HPeak, PeakOut, NegD, PosD, IsBridging;

        public KCD(int pivotSize, bool considerInsides, int bridgePeaks, int bridgePivot, int shortCycle, int longCycle,
            int tolerance, int numBars, float slopeFilter, int sensitivity, float lineOfSight, float peakStdDev,
            float peakFixed, int bridgeFilter, double minMomStdDev, double minMomValue, bool useOutsideRule,
            int maxBridgingPeaks, bool useBridgeRules)
        {
            mKPO = new KPO(pivotSize, considerInsides, bridgePeaks, bridgePivot, shortCycle, longCycle, tolerance, numBars,
                slopeFilter, sensitivity, lineOfSight, peakStdDev, 0, peakFixed, bridgeFilter, 0, useOutsideRule,
                maxBridgingPeaks, useBridgeRules);
            this.pivotSize = pivotSize; this.shortCycle = shortCycle; this.numBars = numBars;
            this.peakStdDev = peakStdDev; this.peakFixed = peakFixed;
            this.minMomStdDev = minMomStdDev; this.minMomValue = minMomValue;
        }

        public bool loadData(float open, float high, float low, float close, int barNum, int date, DateTime date2)
        {
            return mKPO.loadData(open, high, low, close, barNum, date, date2);
        }

        /// <summary>
        /// Computes bar barNum, first any earlier bar with an oscillator value not yet computed;
        /// false while the oscillator has none.
        /// </summary>
        public bool kcd(int barNum)
        {
            if (!mKPO.kpo(barNum))
            {
                return false;
            }
            lastComputed = KPO.computeUpTo(barNum, lastComputed, shortCycle, compute);
            return true;
        }

        private void compute(int b)
        {
            HPeak = PeakOut = NegD = PosD = IsBridging = false;
            KcdMP = -1;
            KPO.grow(b, kcdValues, thresholds, deviations);
            // A repeat of bar b starts again from the matches confirmed before it.
            highMatches.RemoveAll(x => x.MomentumPeakIndex + pivotSize >= b);
            lowMatches.RemoveAll(x => x.MomentumPeakIndex + pivotSize >= b);

            kxkcdval = mKPO.kpoValues[b] - KPO.last(mKPO.kpoValues, b, shortCycle).Average();
            kcdValues[b] = kxkcdval;
            var recent = KPO.last(kcdValues, b, numBars).Select(Math.Abs).ToList();
            deviations[b] = KPO.deviation(recent);
            thresholds[b] = Math.Min(peakFixed, recent.Average() + peakStdDev * deviations[b]);
            PeakOut = Math.Abs(kxkcdval) > thresholds[b] && b > 0 && Math.Abs(kcdValues[b - 1]) <= thresholds[b - 1];

            int m = b - pivotSize;
            double minValue = m >= 0 ? Math.Max(minMomValue, minMomStdDev * deviations[m]) : minMomValue;
            int side = mKPO.momentumPeak(kcdValues, m, pivotSize, minValue);
            if (side == 0)
            {
                return;
            }
            HPeak = true;
            if (Math.Abs(kcdValues[m]) > thresholds[m] && mKPO.matchSwing(m, side, b) >= 0)
            {
                KcdMP = b - m;
            }
            bool bridging;
            int m1 = mKPO.divergence(kcdValues, side, m, b, side == 1 ? highMatches : lowMatches, minValue, out bridging);
            if (m1 >= 0)
            {
                NegD = side == 1; PosD = side == -1; IsBridging = bridging;
                DivergeHStart = m1 + 1; DivergeHEnd = m + 1;
            }
        }
    }
}
