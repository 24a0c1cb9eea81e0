/*
 * Keeps a list of bars numbered from 1 and, for a given bar, computes a stochastic-style pair from
 * the high/low range over the last Multiplier times Length bars. Callers run loadData and then
 * kperm for the same bar number. kperm reads that bar and earlier ones by list position, so
 * numbers must run 1, 2, 3 without gaps. PermK and PermD hold the results of the latest kperm
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LantaRen;

namespace WellaNix
{
    public class PermSto
    {

        List<DataBar> data = new List<DataBar>();
        private int length;
        private int multiplier;
        private float permK;
        private float permD;

         public int getDataCount()
        {
            return data.Count;
        }


        public float PermK
        {
            get
            {
                return permK;
            }
        }

        public float PermD
        {
            get
            {
                return permD;
            }
        }

        
        
        public PermSto(int m, int l)
        {
            this.multiplier = m;
            this.length = l;
        }




        /// <summary>
        /// The first call must pass bar number 1. After that, a repeated number overwrites the last
        /// bar, a larger number appends a bar, and a number below the last is ignored; each of
        /// these cases returns true.
        /// </summary>
        public Boolean loadData(float high, float low, float close, int barNum)
        {
            if (barNum == 1 && data.Count < 1)
            {

                data.Add(new DataBar(high, low, close, barNum));
                return true;
            }
            else if (data[data.Count - 1].BarNum == barNum)
            {
                if (data[data.Count - 1].High != high)
                {
                    data[data.Count - 1].High = high;
                }
                if (data[data.Count - 1].Low != low)
                {
                    data[data.Count - 1].Low = low;
                }
                if (data[data.Count - 1].Close != close)
                {
                    data[data.Count - 1].Close = close;
                }
                return true;
            }
            else if (data[data.Count - 1].BarNum < barNum)
            {
                data.Add(new DataBar(high, low, close, barNum));
                return true;
            }
            else if (data[data.Count - 1].BarNum > barNum)
            {
                return true;
            }
            return false;
        }





        public Boolean kperm(float high, float low, float close, int barNum)
        {
            int i = 0;
            // The window holds min(Multiplier * Length, barNum) bars ending at the current one.
            // With 3 and 9, bar 5 scans indices 0 to 4, and bar 40 scans 13 to 39.
            int barsBack = Math.Min(multiplier * length, barNum) - 1;
            double lowest = low;
            double highest = high;

            // A price of 0 or less is pushed to the far end of float range (the top for the low,
            // the bottom for the high) so that it drops out of the high/low comparison.
            if (lowest <= 0)
            {
                lowest = float.MaxValue;
            }
            if (highest <= 0)
            {
                highest = -float.MaxValue;
            }
            // A close of 0 or less becomes the most negative float, which sends fastK to the lower
            // float bound.
            if (close <= 0)
            {
                close = float.MinValue;
            }

            for (i = (barNum - 1) - barsBack; i <= barNum - 1; i++)
            {
                if (data[i].Low < lowest) lowest = data[i].Low;
                if (data[i].High > highest) highest = data[i].High;
            }

            double range = highest - lowest;
            // The range is floored at 0.01 so a flat window does not divide by zero. For example,
            // close 105, low 100 and high 110 give 100 * 5 / 10 = 50.
            double fastK = ForceFloatRange(100 * (close - lowest) / Math.Max(range, 0.01));
            double fastD = fastK;
            double slowK = fastK;

            data[barNum - 1].KTM = (float)fastK;

            // Past 2 * Multiplier bars, fastD averages fastK with the KTM values Multiplier and 2
            // * Multiplier bars back, and slowK does the same with fastD and those bars' TDF. With
            // Multiplier 3 at bar 10, these are indices 9, 6 and 3. Before that point, both values
            // equal fastK.
            if (barNum > multiplier * 2)
            {
                int priorK = barNum - 1 - multiplier;
                int priorPK = (barNum - 1) - multiplier * 2;

                fastD = ForceFloatRange((fastK + data[priorK].KTM + data[priorPK].KTM) / 3.0);
                slowK = ForceFloatRange((fastD + data[priorK].TDF + data[priorPK].TDF) / 3);
            }

            data[barNum - 1].TDF = (float)fastD;
            data[barNum - 1].TDS = (float)slowK;
            double sumDS = 0;
            double sumDF = 0;
            int smoothLength = 0;

            // Smoothing covers the last min(Length, 2 * Multiplier) bars, including the current
            // one (6 with defaults). Until that many bars exist, both sums stay 0.
            smoothLength = Math.Min(length, 2 * multiplier);

            if (barNum >= smoothLength)
            {
                for (int j = (barNum - 1); j > (barNum - 1 - smoothLength) ; j--)
                {
                    sumDS = sumDS + ForceFloatRange(data[j].TDS);
                    sumDF = sumDF + ForceFloatRange(data[j].TDF);
                }
                sumDS = sumDS / smoothLength;
                sumDF = sumDF / smoothLength;
            }

            data[barNum - 1].High = high;
            data[barNum - 1].Low = low;

            // PermK is the averaged TDF and PermD the averaged TDS.
            permK = (float)sumDF;
            permD = (float)sumDS;

            // Returns true from bar Multiplier * Length + 1 onward, which is bar 28 with defaults.
            if (barNum > (multiplier * length))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clamps to ±float.MaxValue so the later casts to float stay finite. Zero and NaN are
        /// returned unchanged.
        /// </summary>
        private double ForceFloatRange(double val)
        {
            if (val > 0)
            {
                val = Math.Min(val, float.MaxValue);
                val = Math.Max(val, -float.MaxValue);
            }
            else if (val < 0)
            {
                val = Math.Max(val, -float.MaxValue);
                val = Math.Min(val, float.MaxValue);
            }
            return val;
        }
    }
}
