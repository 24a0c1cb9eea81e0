/*
 * Computes a bar-by-bar signal code from high, low and close prices. loadData keeps a list of
 * DataBar records numbered from 1. It appends a bar when a new number arrives and overwrites the
 * newest bar's prices when the same number repeats. A permls method is then called for that bar:
 * it takes the close's place in the recent high-low range as a 0-100 value (KTM), smooths it into
 * TDF and TDS, averages those into avgDF and avgDS, and writes the results back onto the bar. It
 * then maps the averages to an integer code. Every permls method returns -42 until its warm-up is
 * over, and permls96A, permls96B and permls96C all set the shared prevCode field.
 */
using System;
using System.Collections.Generic;

namespace IxmeVan
{
    public class PermFunctionV95
    {
        /// <summary>
        /// OverBought, OverSold and ProximityFactor are thresholds on the 0-100 averages; prevCode
        /// holds the last code set by permls96A, permls96B or permls96C and is what permls96B falls
        /// back on.
        /// </summary>
        private int multiplier, length, prevCode, OverBought, OverSold, ProximityFactor;
        /// <summary>
        /// Bars in arrival order, newest last; permls, and the window and look-backs of permls96A
        /// and permls96B, index it from the end.
        /// </summary>
        List<DataBar> data = new List<DataBar>();

        public PermFunctionV95(int m, int l, int OB, int OS, int PF)
        {
            multiplier = m;
            length = l;
            OverBought = OB;
            OverSold = OS;
            ProximityFactor = PF;
            prevCode = 0;
        }
        /// <summary>
        /// The first call must pass barNum 1, because with an empty list and any other number
        /// data[data.Count - 1] throws ArgumentOutOfRangeException.
        /// </summary>
        public bool loadData(float high, float low, float close, int barNum)
        {

            if (barNum == 1 && data.Count < 1)
            {
                data.Add(new DataBar(high, low, close, barNum));

                return true;
            }
            // A repeated bar number is a live update of the newest bar: its high, low and close
            // are overwritten, while its computed fields stay until the next permls call
            // recomputes them.
            if (data[data.Count - 1].BarNum == barNum)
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
                // A higher number is appended with no check for gaps, so the permls96 methods,
                // which read bar n at data[n - 1], need the caller to number bars 1, 2, 3 without
                // skipping.
                data.Add(new DataBar(high, low, close, barNum));

                return true;

            }
            else if (data[data.Count - 1].BarNum > barNum)
            {
                // An older bar number is ignored but still reported as accepted.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Works on the last loaded bar and seeds its range from the arguments rather than the
        /// stored bar, so loadData must run first for this bar. The thresholds 85, 15 and 2 are
        /// fixed here, and the instance's OverBought, OverSold and ProximityFactor are not read.
        /// </summary>
        public int permls(float high, float low, float close, int barNum)
        {

            // P1 to P3 are the three bars before the newest one and are read only once barNum
            // exceeds 3.
            int startIndex = 0,
                P1 = data.Count - 2,
                P2 = data.Count - 3,
                P3 = data.Count - 4;

            // The window covers the last min(multiplier * length, barNum) bars: with multiplier 3,
            // length 9 and barNum 10 that is 10 bars, and from barNum 27 on it stays at 27.
            int bn = Math.Min(multiplier * length, barNum) - 1;
            double b_low = low;
            double b_high = high;

            // Non-positive prices are replaced by Single.MinValue before the scan; for the high
            // seed this means any stored high in the window replaces it.
            if (b_low <= 0)
            {
                b_low = Single.MinValue;
            }

            if (b_high <= 0)
            {
                b_high = Single.MinValue;
            }

            if (close <= 0)
            {
                close = Single.MinValue;
            }


            startIndex = data.Count - 1 - bn;
            for (int L = startIndex; L <= data.Count - 1; L++)
            {
                if (data[L].Low < b_low)
                    b_low = data[L].Low;
                if (data[L].High > b_high)
                    b_high = data[L].High;
            }


            double KTM;
            double range = b_high - b_low;

            // KTM is the close's place in the range as a percentage: high 110, low 100 and close
            // 105 give 100 * 5 / 10 = 50. A range below 0.01, zero included, is divided as 0.01.
            KTM = forceFloatRange((100.0 * (close - b_low)) / (Math.Max(range, 0.01)));
            double TDF = KTM,
                    TDS = KTM;

            // Once barNum exceeds multiplier, TDF and TDS blend in the bar that lies multiplier
            // places back: KTM 50 with that bar's TDF 40 and TDS 30 gives TDF (50 + 40) / 2 = 45
            // and TDS (120 + 50 + 40) / 6 = 35.
            if (barNum > multiplier)
            {
                startIndex = data.Count - 1 - multiplier;
                TDF = forceFloatRange(((KTM + data[startIndex].TDF)) / 2.0);
                TDS = forceFloatRange(((data[startIndex].TDS * 4.0 + KTM + data[startIndex].TDF)) / 6.0);
            }

            float avgDS = (float)TDS, avgDF = (float)TDF;
            // The averages weight the current bar and the three before it as 1, 2, 2, 1 over 6:
            // TDS values 60, 50, 40 and 30 give (60 + 180 + 30) / 6 = 45.
            if (barNum > 3)
            {
                avgDS = (float)forceFloatRange(((TDS + 2.0 * (data[P1].TDS + data[P2].TDS) + data[P3].TDS)) / 6.0);
                avgDF = (float)forceFloatRange(((TDF + 2.0 * (data[P1].TDF + data[P2].TDF) + data[P3].TDF)) / 6.0);
            }

            // High, Low, TDF and TDS are written back so later calls can read them as earlier
            // bars; Close and the two averages are not stored.
            data[data.Count - 1].High = (float)high;
            data[data.Count - 1].Low = (float)low;
            data[data.Count - 1].TDF = (float)TDF;
            data[data.Count - 1].TDS = (float)TDS;

            // Bars 1 to 44 are a fixed warm-up and return -42.
            if (barNum < 45)
            {

                return -42;

            }
            else if (avgDF > 85 && avgDS > 85 && (Math.Abs( avgDF - avgDS) < 2))
            {
                    // Both averages above 85 and within 2 of each other give 1; both below 15 and
                    // within 2 give -1.
                    return 1;
            }
            else if (avgDF < 15 && avgDS < 15 && (Math.Abs( avgDF - avgDS) < 2))
            {
                    return -1;
            }

            // Otherwise avgDF at or above avgDS from 15 up, or avgDF rising more than 2 over an
            // avgDS under 15, gives 1. The mirror rules give -1, and 0 is left for cases such as
            // avgDF 10 with avgDS 90.
            if ((avgDS < 15 && avgDF - avgDS > 2) || (avgDF >= 15 && avgDF >= avgDS))
            {
                return 1;
            }
            else if ((avgDF > 85 && avgDS - avgDF > 2) || (avgDS <= 85 && avgDS >= avgDF))
            {
                return -1;
            }

            else
                return 0;
        }

        /// <summary>
        /// Recomputes the bar numbered barNum at data[barNum - 1], but the high-low window, the TDF
        /// and TDS look-back and P1 to P3 still count from the end of the list, so they refer to
        /// that bar's neighbours only when barNum is the newest bar.
        /// </summary>
        public int permls96A(int barNum)
        {
            int startIndex = 0,
                P1 = data.Count - 2,
                P2 = data.Count - 3,
                P3 = data.Count - 4;

            int bn = Math.Min(multiplier * length, barNum) - 1;

            // The range is seeded from the stored bar; a non-positive stored close is overwritten
            // on the bar itself, so the change persists.
            double b_low = data[barNum - 1].Low;
            double b_high = data[barNum - 1].High;

            if (b_low <= 0)
            {
                b_low = Single.MinValue;
            }

            if (b_high <= 0)
            {
                b_high = Single.MinValue;
            }

            if (data[barNum - 1].Close <= 0)
            {
                data[barNum - 1].Close = Single.MinValue;
            }




            startIndex = data.Count - 1 - bn;
            for (int L = startIndex; L <= data.Count - 1; L++)
            {
                if (data[L].Low < b_low)
                    b_low = data[L].Low;
                if (data[L].High > b_high)
                    b_high = data[L].High;
            }

            double TDF, TDS, avgDS, avgDF;
            double KTM;
            double range = b_high - b_low;

            KTM = forceFloatRange((100.0 * (data[barNum - 1].Close - b_low)) / (Math.Max(range, 0.01)));
            TDF = KTM;
            TDS = KTM;

            if (barNum > multiplier)
            {
                startIndex = data.Count - 1 - multiplier;
                TDF = forceFloatRange(((KTM + data[startIndex].TDF)) / 2.0);
                TDS = forceFloatRange(((data[startIndex].TDS * 4.0 + KTM + data[startIndex].TDF)) / 6.0);
            }

            avgDS = TDS;
            avgDF = TDF;
            if (barNum > 3)
            {
                avgDS = forceFloatRange(((TDS + 2.0 * (data[P1].TDS + data[P2].TDS) + data[P3].TDS)) / 6.0);
                avgDF = forceFloatRange(((TDF + 2.0 * (data[P1].TDF + data[P2].TDF) + data[P3].TDF)) / 6.0);
            }

            // Unlike permls, this also stores avgDS and avgDF, which the tests for codes 4 and -4
            // read from the previous bar.
            data[barNum - 1].TDF = TDF;
            data[barNum - 1].TDS = TDS;
            data[barNum - 1].avgDS = avgDS;
            data[barNum - 1].avgDF = avgDF;

            // Warm-up lasts until barNum reaches multiplier * length, which is 27 with multiplier
            // 3 and length 9.
            if (barNum < multiplier * length)
            {
                return -42;
            }
            else if ((avgDF > avgDS) && (avgDF <= OverBought))
            {
                // Branches are tried in order and the first match wins. avgDF 70 over avgDS 60
                // with OverBought 85 gives 1, while avgDF 90 over 80 fails that test and gives 2
                // because the gap of 10 reaches a ProximityFactor of 2.
                prevCode = 1;
                // The code is stored on the bar so a later bar can carry it forward.
                data[barNum - 1].prevCode = prevCode;

                return 1;
            }
            else if ((avgDF > avgDS) && ((avgDF - avgDS) >= ProximityFactor))
            {
                prevCode = 2;
                data[barNum - 1].prevCode = prevCode;

                return 2;
            }
            else if ((avgDF <= avgDS) && ((Math.Abs(avgDF - avgDS) < ProximityFactor)) && (avgDS < OverSold) && (avgDF < OverSold))
            {
                prevCode = 3;
                data[barNum - 1].prevCode = prevCode;

                return 3;
            }
            else if ((avgDF == avgDS) && (data[P1].avgDF < data[P1].avgDS))
            {
                prevCode = 4;
                data[barNum - 1].prevCode = prevCode;

                return 4;
            }

            else if ((avgDF < avgDS) && (avgDF >= OverSold))
            {
                prevCode = -1;
                data[barNum - 1].prevCode = prevCode;

                return -1;
            }
            else if ((avgDF < avgDS) && ((avgDS - avgDF) >= ProximityFactor))
            {
                prevCode = -2;
                data[barNum - 1].prevCode = prevCode;

                return -2;
            }
            else if ((avgDF >= avgDS) && ((Math.Abs(avgDF - avgDS) < ProximityFactor)) && (avgDS > OverBought) && (avgDF > OverBought))
            {
                prevCode = -3;
                data[barNum - 1].prevCode = prevCode;

                return -3;
            }
            else if ((avgDF == avgDS) && (data[P1].avgDF > data[P1].avgDS))
            {
                prevCode = -4;
                data[barNum - 1].prevCode = prevCode;

                return -4;
            }


            // When no rule matches, for example avgDF 86 and avgDS 85 with OverBought 85 and
            // ProximityFactor 2, the previous bar's code is repeated and stored.
            data[barNum - 1].prevCode = data[barNum - 2].prevCode;
            return data[barNum - 2].prevCode;
        }
        /// <summary>
        /// Same computation as permls96A with a different code table: code 1 needs avgDF above
        /// avgDS and at least OverSold, codes 3 and 4 have their signs swapped, and no code is
        /// stored on the bars.
        /// </summary>
        public int permls96B(int barNum)
        {
            int startIndex = 0,
                P1 = data.Count - 2,
                P2 = data.Count - 3,
                P3 = data.Count - 4;

            int bn = Math.Min(multiplier * length, barNum) - 1;

            double b_low = data[barNum - 1].Low;
            double b_high = data[barNum - 1].High;

            if (b_low <= 0)
            {
                b_low = Single.MinValue;
            }

            if (b_high <= 0)
            {
                b_high = Single.MinValue;
            }

            if (data[barNum - 1].Close <= 0)
            {
                data[barNum - 1].Close = Single.MinValue;
            }




            startIndex = data.Count - 1 - bn;
            for (int L = startIndex; L <= data.Count - 1; L++)
            {
                if (data[L].Low < b_low)
                    b_low = data[L].Low;
                if (data[L].High > b_high)
                    b_high = data[L].High;
            }

            double TDF, TDS, avgDS, avgDF;
            double KTM;
            double range = b_high - b_low;

            KTM = forceFloatRange((100.0 * (data[barNum - 1].Close - b_low)) / (Math.Max(range, 0.01)));
            TDF = KTM;
            TDS = KTM;

            if (barNum > multiplier)
            {
                startIndex = data.Count - 1 - multiplier;
                TDF = forceFloatRange(((KTM + data[startIndex].TDF)) / 2.0);
                TDS = forceFloatRange(((data[startIndex].TDS * 4.0 + KTM + data[startIndex].TDF)) / 6.0);
            }

            avgDS = TDS;
            avgDF = TDF;
            if (barNum > 3)
            {
                avgDS = forceFloatRange(((TDS + 2.0 * (data[P1].TDS + data[P2].TDS) + data[P3].TDS)) / 6.0);
                avgDF = forceFloatRange(((TDF + 2.0 * (data[P1].TDF + data[P2].TDF) + data[P3].TDF)) / 6.0);
            }

            data[barNum - 1].TDF = TDF;
            data[barNum - 1].TDS = TDS;
            data[barNum - 1].avgDS = avgDS;
            data[barNum - 1].avgDF = avgDF;

            if (barNum < multiplier * length)
            {
                return -42;
            }
            else if ((avgDF > avgDS) && (avgDF >= OverSold))
            {
                prevCode = 1;
                return 1;
            }
            else if ((avgDF > avgDS) && ((avgDF - avgDS) >= ProximityFactor))
            {
                prevCode = 2;
                return 2;
            }
            else if ((avgDF <= avgDS) && ((Math.Abs(avgDF - avgDS) < ProximityFactor)) && (avgDS < OverSold) && (avgDF < OverSold))
            {
                prevCode = -3;
                return -3;
            }
            else if ((avgDF == avgDS) && (data[P1].avgDF < data[P1].avgDS))
            {
                prevCode = -4;
                return -4;
            }

            else if ((avgDF < avgDS) && (avgDF <= OverBought))
            {
                prevCode = -1;
                return -1;
            }
            else if ((avgDF < avgDS) && ((avgDS - avgDF) >= ProximityFactor))
            {
                prevCode = -2;
                return -2;
            }
            else if (((Math.Abs(avgDF - avgDS) < ProximityFactor)) && (avgDS > OverBought) && (avgDF > OverBought))
            {
                prevCode = 3;
                return 3;
            }
            else if ((avgDF == avgDS) && (data[P1].avgDF > data[P1].avgDS))
            {
                prevCode = 4;
                return 4;
            }


            // With no match it returns the prevCode field, which is the last code set on this
            // instance by permls96A, permls96B or permls96C, or 0 before any.
            return prevCode;
        }

        /// <summary>
        /// Recomputes bar barNum from data[barNum - 1] and the bars before it; unlike permls96A,
        /// its window, look-backs and averages count back from barNum and not from the end of the
        /// list.
        /// </summary>
        public int permls96C(int barNum)
        {
            int startIndex = 0;
            int P1 = data.Count-2;
            int P2 = data.Count-3;
            int P3 = data.Count-4;
            int bn = Math.Min(multiplier * length, barNum) - 1;
            double b_low = data[barNum - 1].Low;
            double b_high = data[barNum - 1].High;

            if (b_low <= 0)
            {
                b_low = Single.MinValue;
            }

            if (b_high <= 0)
            {
                b_high = Single.MinValue;
            }

            if (data[barNum - 1].Close <= 0)
            {
                data[barNum - 1].Close = Single.MinValue;
            }
            // The window runs from barNum - 1 - bn to barNum - 1: with multiplier 3, length 9 and
            // barNum 40 that is indices 13 to 39.
            startIndex = ((barNum - 1) - bn);
            for (int K = startIndex; K <= barNum - 1; K++)
            {
                if (data[K].Low < b_low)
                    b_low = data[K].Low;
                if (data[K].High > b_high)
                    b_high = data[K].High;
            }

            double range = b_high - b_low;
            double KTM = forceFloatRange((100.0 * (data[barNum - 1].Close - b_low)) / (Math.Max(range, 0.01)));
            double TDF = KTM;
            double TDS = KTM;
            // KTM is stored because later bars average it.
            data[barNum - 1].KTM = (float)KTM;

            // The strict test keeps B2 at index 0 or above: with multiplier 3, barNum must be at
            // least 7, and bar 7 reads indices 3 and 0. KTM values 60, 30 and 30 give TDF 40, and
            // TDS then averages the three TDF values the same way.
            if (barNum > (multiplier * 2.0)) 
            {
                int B1 = ((barNum - 1) - multiplier);
                int B2 = ((barNum - 1) - (multiplier * 2));
                TDF = forceFloatRange(((KTM + data[B1].KTM + data[B2].KTM)) / 3.0 );
                TDS = forceFloatRange(((TDF + data[B1].TDF + data[B2].TDF)) / 3.0);
            }
            data[barNum - 1].TDF = (float)TDF;
            data[barNum - 1].TDS = (float)TDS;

            double avgDS = 0.0, avgDF = 0.0;

            int lenCalc = 0;
            // The averages are plain means over the last min(length, 2 * multiplier) bars, 6 with
            // multiplier 3 and length 9; until that many bars exist they stay 0.
            lenCalc =((length < (2 * multiplier)) ? length : (2 * multiplier));
            if (barNum >= lenCalc)
            {
                   for (int R = (barNum - 1); R > ((barNum - 1) - lenCalc); R--)
                   {
                       avgDS += forceFloatRange(data[R].TDS);
                       avgDF += forceFloatRange(data[R].TDF);
                   }
                avgDS /= lenCalc;
                avgDF /= lenCalc;
            }
            data[barNum - 1].avgDF = (float)avgDF;
            data[barNum - 1].avgDS = (float)avgDS;
            // Warm-up ends when barNum reaches multiplier * length.
            if (barNum < multiplier * length){
                return -42;

            }
            else if (avgDF > OverBought && avgDS > OverBought && (Math.Abs(avgDF - avgDS) <= ProximityFactor))
            {
                // Both averages above OverBought and within ProximityFactor give 1, and both below
                // OverSold and within it give -1; otherwise the sign of avgDF - avgDS gives 2 or
                // -2. With 85, 15 and 2, averages of 90 and 88 give 1, and 60 and 50 give 2.
                prevCode = 1;
                data[barNum - 1].prevCode = prevCode;
                return 1;
            }
            else if (avgDF < OverSold && avgDS < OverSold && (Math.Abs(avgDF - avgDS) <= ProximityFactor))
            {
                prevCode = -1;
                data[barNum - 1].prevCode = prevCode;
                return -1;
            }
            else if (avgDF > avgDS)
            {
                prevCode = 2;
                data[barNum - 1].prevCode = prevCode;
                return 2;
            }
            else if (avgDF < avgDS)
            {
                prevCode = -2;
                data[barNum - 1].prevCode = prevCode;
                return -2;
            }
            // When no rule matches, the previous bar's stored code is repeated; it is 0 if that
            // bar never got one.
            data[barNum - 1].prevCode = data[barNum - 2].prevCode;
            return data[barNum-2].prevCode;

            
        }

        /// <summary>
        /// Clamps a value into the range a float can hold; zero and NaN pass through unchanged
        /// because neither branch matches them.
        /// </summary>
        double forceFloatRange(double val)
        {
            if (val > 0)
            {
                val = Math.Min(val, Single.MaxValue);
                val = Math.Max(val, Single.MinValue);
            }
            else if (val < 0)
            {
                val = Math.Max(val, Single.MinValue);
                val = Math.Min(val, Single.MaxValue);
            }
            return val;
        }
    }
}
