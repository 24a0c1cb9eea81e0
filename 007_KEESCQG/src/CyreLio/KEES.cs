using BrivovikSwing;
using IxmeVan;
using System;

namespace CyreLio
{
    /// <summary>
    /// KEES entry system: permission classes from part 003's permission function, timing signals
    /// from swing pull-backs and outside bars, and the live buy and sell triggers. Bar numbers are
    /// 1-based; its own swing engine counts them from 0.
    /// </summary>
    internal class KEES
    {
        public bool lSIG_81, sSIG_81, lperm1, lperm2, lperm3, sperm1, sperm2, sperm3, Newbar, UpC, DownC, lbuy, sbuy;

        private int length, multiplier, fxRule, pullBackPeaks, pinSize, trialKEESNoPull;
        private bool r3rdClass, reversal1stEntry, alternateSignals, outsideReversal, outsideSame;
        private KSW mKSW;
        private PermFunctionV95 mPerm;
        private int lastComputed;
        private Memory memory = new Memory();
        private Memory beforeLast = new Memory();

        /// <summary>
        /// What carries from bar to bar; kept as it stood before the last bar, so that a repeat of
        /// that bar starts from it. Bars here are 0-based.
        /// </summary>
        private class Memory
        {
            public int lastHighBar = -1, lastLowBar = -1, lastNon2, lastNonMinus2, lastSignal;
            public int longSignalBar = -1, longLowBar = -1, shortSignalBar = -1, shortHighBar = -1;
            public bool longPerm, shortPerm;

            public Memory Copy()
            {
                return (Memory)MemberwiseClone();
            }
        }

        public KEES(int pivotSize, int length, int multiplier, int fxRule, bool r3rdClass, int pullBackPeaks, bool useInsides,
            bool reversal1stEntry, int pinSize, int trialKEESNoPull, bool alternateSignals, bool outsideReversal, bool outsideSame)
        {
            this.length = length; this.multiplier = multiplier; this.fxRule = fxRule; this.r3rdClass = r3rdClass;
            this.pullBackPeaks = pullBackPeaks; this.reversal1stEntry = reversal1stEntry; this.pinSize = pinSize;
            this.trialKEESNoPull = trialKEESNoPull; this.alternateSignals = alternateSignals;
            this.outsideReversal = outsideReversal; this.outsideSame = outsideSame;
            mKSW = new KSW(pivotSize, useInsides);
            mPerm = new PermFunctionV95(multiplier, length, 85, 15, 2);
        }

        public bool loadData(float open, float high, float low, float close, int barNum, int date)
        {
            mKSW.loadData(open, high, low, close, barNum - 1);
            return mPerm.loadData(high, low, close, barNum);
        }

        /// <summary>
        /// Sets the flags for bar barNum, first computing any earlier loaded bar; false until the
        /// permission has Multiplier * Length bars of history.
        /// </summary>
        public bool kees(int barNum, int pullBackBars, bool usePermission)
        {
            for (int b = lastComputed + 1; b < barNum; b++)
            {
                compute(b, pullBackBars, usePermission);
            }
            compute(barNum, pullBackBars, usePermission);
            return barNum >= multiplier * length;
        }

        private void compute(int barNum, int pullBackBars, bool usePermission)
        {
            Newbar = barNum > lastComputed;
            if (Newbar)
            {
                beforeLast = memory.Copy();
                lastComputed = barNum;
            }
            else
            {
                memory = beforeLast.Copy();
            }
            var p = mKSW.prices;
            int i = barNum - 1;
            UpC = up(i);
            DownC = down(i);

            int code = mPerm.permls96C(barNum);
            bool warm = code != -42;
            lperm1 = code == 1;
            lperm2 = code == 2 && memory.lastNon2 == -1;
            lperm3 = code == 2 && memory.lastNon2 != -1 && r3rdClass;
            sperm1 = code == -1;
            sperm2 = code == -2 && memory.lastNonMinus2 == 1;
            sperm3 = code == -2 && memory.lastNonMinus2 != 1 && r3rdClass;
            if (warm && code != 2) memory.lastNon2 = code;
            if (warm && code != -2) memory.lastNonMinus2 = code;
            bool longPerm = lperm1 || lperm2 || lperm3, shortPerm = sperm1 || sperm2 || sperm3;

            // The swings confirmed at this bar; the one before the newest is of the other kind.
            bool swung = mKSW.runBrivovikSwing(i);
            bool newLow = swung && (mKSW.peakCode == 1 || mKSW.peakCode == 2 || mKSW.peakCode == -3);
            bool newHigh = swung && !newLow;
            int newest = i - mKSW.StartBar;
            int previous = Math.Abs(mKSW.peakCode) >= 2 ? i - mKSW.Start2Bar : newLow ? memory.lastHighBar : memory.lastLowBar;
            if (swung && Math.Abs(mKSW.peakCode) >= 2)
            {
                if (newLow) memory.lastHighBar = previous; else memory.lastLowBar = previous;
            }
            if (newLow) memory.lastLowBar = newest;
            if (newHigh) memory.lastHighBar = newest;

            // A pull-back of PullBackBars bars from the other swing, or of TrialKEESNoPull bars when
            // the swing bar is a pin bar with a tail of PinSize tenths of its range.
            double range = p[newest].High - p[newest].Low, tenths = pinSize / 10.0;
            bool lowPin = Math.Min(p[newest].Open, p[newest].Close) - p[newest].Low >= tenths * range;
            bool highPin = p[newest].High - Math.Max(p[newest].Open, p[newest].Close) >= tenths * range;
            bool longPull = newLow && previous >= 0 && newest - previous >= (lowPin ? trialKEESNoPull : pullBackBars);
            bool shortPull = newHigh && previous >= 0 && newest - previous >= (highPin ? trialKEESNoPull : pullBackBars);
            bool outside = i > 0 && p[i].High > p[i - 1].High && p[i].Low < p[i - 1].Low;
            bool longOutside = outside && UpC && (outsideReversal && down(i - 1) || outsideSame && up(i - 1));
            bool shortOutside = outside && DownC && (outsideReversal && up(i - 1) || outsideSame && down(i - 1));

            lSIG_81 = (longPull || longOutside) && memory.lastLowBar >= 0 && (!usePermission || longPerm)
                && (!alternateSignals || memory.lastSignal != 1) && (reversal1stEntry || memory.longPerm);
            sSIG_81 = (shortPull || shortOutside) && memory.lastHighBar >= 0 && (!usePermission || shortPerm)
                && (!alternateSignals || memory.lastSignal != -1) && (reversal1stEntry || memory.shortPerm);
            if (lSIG_81)
            {
                memory.lastSignal = 1;
                memory.longSignalBar = i;
                memory.longLowBar = longPull ? newest : i;
            }
            if (sSIG_81)
            {
                memory.lastSignal = -1;
                memory.shortSignalBar = i;
                memory.shortHighBar = shortPull ? newest : i;
            }
            lbuy = memory.longSignalBar >= 0 && i - memory.longSignalBar <= pullBackPeaks && p[i].High > p[memory.longLowBar].High;
            sbuy = memory.shortSignalBar >= 0 && i - memory.shortSignalBar <= pullBackPeaks && p[i].Low < p[memory.shortHighBar].Low;
            memory.longPerm = longPerm;
            memory.shortPerm = shortPerm;
        }

        /// <summary>
        /// Bar i closed up: above the previous close with FXRule 1, else above its open.
        /// </summary>
        private bool up(int i)
        {
            var p = mKSW.prices;
            return i >= 0 && (fxRule == 1 ? i > 0 && p[i].Close > p[i - 1].Close : p[i].Close > p[i].Open);
        }

        private bool down(int i)
        {
            var p = mKSW.prices;
            return i >= 0 && (fxRule == 1 ? i > 0 && p[i].Close < p[i - 1].Close : p[i].Close < p[i].Open);
        }
    }
}
