/*
 * Computes the DalraTra indicator for CQG. Each bar's prices go into a KPO calculator, and its
 * momentum value, peak-out line and three signal codes become the five outputs, optionally with
 * chart marks for peaks and divergences. Initialize must run first: it parses the study parameters
 * and returns a bar count, the larger of 68 and LongCycle. On the first Calculate there is no
 * state, so every valid bar in the window is replayed into a new KPO and per-bar results are kept
 * in a list keyed by bar date. Later calls update only the newest bar and add marks. The list and
 * the KPO travel between calls in State through io_state.
 */
using CQG.Operators;
using CQG.Operators.Primitives;
using DalraTra;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace QuataNix
{
    /// <summary>
    /// The ten @ inputs arrive in Calculate as i_inputs[0..9]: open, high, low, close, month, day,
    /// year, hour, minute and time-of-bar, followed by the parameters that Initialize reads.
    /// FillInvalids = false lets missing bars arrive as NaN, and Calculate tests for that.
    /// </summary>
    [CQGOperator("DalraTra(@, @, @, @, @, @, @, @, @, @, BridgeFilter, ShortCycle, LongCycle, NumBars, PeakFilter, PeakFixed, PeakStdDev, ShowAllDivs, SlopeFilter, Tolerance, DrawPrimatives) : [curve1, curve2, curve3, curve4, curve5]", FillInvalids = false)]
    public class DalraTraOperator : IOperator
    {
        //inputs
        private static DateTime _year1900 = new DateTime(1900, 1, 1);
        /// <summary>
        /// Index into State.BarsDateIndex of the bar being worked on. The KPO receives this value
        /// plus one, a 1-based bar number.
        /// </summary>
        private int barNum;
        /// <summary>
        /// Index of the last bar fed to the KPO on a later call. An entry with a lower index gets
        /// its stored prices updated but is not fed again.
        /// </summary>
        private int prevBarNum;
        /// <summary>
        /// Passed to KPO multiplied by 100, so the KPO receives 100.
        /// </summary>
        private float lineOfSight = 1f;
        private int bridgeFilter;
        private int shortCycle;
        private int longCycle;
        private int numBars;
        private int tolerance;
        private int percent = 90;
        /// <summary>
        /// Fixed at 1. It sets the 68-bar count returned by Initialize and the warm-up before kpo
        /// runs (3 bars on replay, 5 later).
        /// </summary>
        private int pivotSize = 1;
        private bool peakPivotInsides = true;
        private int bridgePivot = 2;
        private int sensitivity = 50;
        private double peakFilter;
        private double peakFixed;
        private double peakStdDev;
        private double slopeFilter;
        private bool showAllDivs = false;
        private bool considerInsides = true;
        private bool drawPrimitives = true;
        private bool useOutsideRule = true;
        private bool UseBridgeRules = true;
        private int bridgePeaks = 0;
        private IBarsRebuilder _barsRebuilder;
        public DalraTraOperator()
        {
        }

        /// <summary>
        /// Reads each parameter by name and throws on the first one whose text doesn't parse; a
        /// missing key throws from the dictionary indexer instead. double.TryParse here uses the
        /// current culture.
        /// </summary>
        public int Initialize(IDictionary<string, string> i_params, IBarsRebuilder i_barsRebuilder)
        {
            bool parseSuccess;            
            parseSuccess = int.TryParse(i_params["BridgeFilter"], out bridgeFilter);
            if (!parseSuccess)
            {
                throw new Exception("BridgeFilter cannot be parsed");
            }
            parseSuccess = int.TryParse(i_params["ShortCycle"], out shortCycle);
            if (!parseSuccess)
            {
                throw new Exception("ShortCycle cannot be parsed");
            }
            parseSuccess = int.TryParse(i_params["LongCycle"], out longCycle);
            if (!parseSuccess)
            {
                throw new Exception("LongCycle cannot be parsed");
            }
            parseSuccess = int.TryParse(i_params["NumBars"], out numBars);
            if (!parseSuccess)
            {
                throw new Exception("NumBars cannot be parsed");
            }
            parseSuccess = double.TryParse(i_params["PeakFilter"], out peakFilter);
            if (!parseSuccess)
            {
                throw new Exception("PeakFilter cannot be parsed");
            }
            parseSuccess = double.TryParse(i_params["PeakFixed"], out peakFixed);
            if (!parseSuccess)
            {
                throw new Exception("PeakFixed cannot be parsed");
            }
            parseSuccess = double.TryParse(i_params["PeakStdDev"], out peakStdDev);
            if (!parseSuccess)
            {
                throw new Exception("PeakStdDev cannot be parsed");
            }
            int checkValue = 0;
            parseSuccess = int.TryParse(i_params["ShowAllDivs"], out checkValue);
            if (!parseSuccess)
            {
                throw new Exception("ShowAllDivs cannot be parsed");
            }
            // Only the integer 1 turns this on; 0 or any other integer leaves it off.
            showAllDivs = checkValue == 1;
            parseSuccess = double.TryParse(i_params["SlopeFilter"], out slopeFilter);
            if (!parseSuccess)
            {
                throw new Exception("SlopeFilter cannot be parsed");
            }
            parseSuccess = int.TryParse(i_params["Tolerance"], out tolerance);
            if (!parseSuccess)
            {
                throw new Exception("Tolerance cannot be parsed");
            }
            checkValue = 0;
            parseSuccess = int.TryParse(i_params["DrawPrimatives"], out checkValue);
            if (!parseSuccess)
            {
                throw new Exception("Draw Primatives cannot be parsed");
            }
            drawPrimitives = checkValue == 1;

            // Resets the counters so that incremental tracking starts again from index 0 after a
            // new Initialize.
            barNum = 0;
            prevBarNum = 0;

            _barsRebuilder = i_barsRebuilder;

            // With pivotSize 1 and the default LongCycle of 65 this returns max(68, 65) = 68; only
            // a LongCycle above 68 raises it.
            return Math.Max(pivotSize * 68, longCycle);
        }

        /// <summary>
        /// Handles one platform call. The newest bar is read with Last(), io_outputs gets the five
        /// values for the bar just processed, and io_primitives collects the chart marks.
        /// </summary>
        public void Calculate(IList<double>[] i_inputs, double[] io_outputs, ref IDeepCloneable io_state, IList<object> io_primitives)
        {
            IList<double> Open = i_inputs[0];
            IList<double> High = i_inputs[1];
            IList<double> Low = i_inputs[2];
            IList<double> Close = i_inputs[3];
            // Leaves the outputs untouched when the first or the last bar of the window has NaN
            // for all four prices, so the state is only built from a window with valid ends.
            if (double.IsNaN(Open[0]) && double.IsNaN(High[0]) && double.IsNaN(Low[0]) && double.IsNaN(Close[0]))
                return;
            if (double.IsNaN(Open.Last()) && double.IsNaN(High.Last()) && double.IsNaN(Low.Last()) && double.IsNaN(Close.Last()))
                return;
            IList<double> month = i_inputs[4];
            IList<double> day = i_inputs[5];
            IList<double> year = i_inputs[6];
            IList<double> hour = i_inputs[7];
            IList<double> minute = i_inputs[8];
            // The key has minute resolution, so seconds are dropped and two bars in the same
            // minute share one entry.
            DateTime barDate = new DateTime((int)year.Last(), (int)month.Last(), (int)day.Last(), (int)hour.Last(), (int)minute.Last(), 0);

            // Null on the first call; any object that is not a State also yields null and starts a
            // fresh replay.
            State s = io_state as State;
            double PolineDiv = 0;
            double KPOPeaks = 0;
            double KPOHistoPeaks = 0;

            if (s == null)
            {
                s = new State();
                // Arguments have to follow the KPO constructor's order. bridgeFilter is passed in
                // two positions, and lineOfSight * 100f gives 100.
                s.mKPO = new KPO(pivotSize, considerInsides, bridgePeaks, bridgePivot, 
                                        shortCycle, longCycle, tolerance, numBars, (float)slopeFilter, 
                                        sensitivity, lineOfSight * 100f, (float)peakStdDev, 
                                        percent, (float)peakFixed, bridgeFilter, peakFilter, 
                                        useOutsideRule, bridgeFilter, UseBridgeRules);
                s.BarsDateIndex = new List<KPODrawObjects>();
                prevBarNum = 0;

                // Replays the whole window in order so the KPO sees every valid bar once before
                // incremental updates begin.
                for (int n = 0; n < Open.Count; n++)
                {
                    // An invalid bar (invalids are not filled) has NaN for every input and is no bar.
                    if (double.IsNaN(Open[n]) && double.IsNaN(High[n]) && double.IsNaN(Low[n]) && double.IsNaN(Close[n]))
                        continue;
                    barDate = new DateTime((int)year[n], (int)month[n], (int)day[n], (int)hour[n], (int)minute[n], 0);
                    // Entries are deduplicated by date and stay in the order their dates first
                    // appear. Find returns the entry with this date, added just above if it was
                    // new, so IndexOf gives its position.
                    if (!s.BarsDateIndex.Exists(x => x.Date == barDate))
                        s.BarsDateIndex.Add(new KPODrawObjects(barDate));
                    barNum = s.BarsDateIndex.IndexOf(s.BarsDateIndex.Find(x => x.Date == barDate));
                    s.BarsDateIndex[barNum].Open = Open[n];
                    s.BarsDateIndex[barNum].High = High[n];
                    s.BarsDateIndex[barNum].Low = Low[n];
                    s.BarsDateIndex[barNum].Close = Close[n];
                    // Input 9 is read as minutes past _year1900.
                    s.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9][n]);

                    // The KPO gets the stored prices as floats and the 1-based bar number, which
                    // is passed in two argument positions.
                    s.mKPO.loadData((float)s.BarsDateIndex[barNum].Open, (float)s.BarsDateIndex[barNum].High, (float)s.BarsDateIndex[barNum].Low,
                        (float)s.BarsDateIndex[barNum].Close, barNum + 1, barNum + 1, s.BarsDateIndex[barNum].Date);

                    // With pivotSize 1 this means barNum >= 3, so kpo first runs on the fourth
                    // bar. Earlier bars, and any bar where kpo returns false, keep NaN for KXPO
                    // and peakOutLine, which leaves a gap in the curves.
                    if ((barNum - (pivotSize * 3)) > -1)
                    {
                        if (s.mKPO.kpo(barNum + 1))
                        {
                            s.BarsDateIndex[barNum].KXPO = s.mKPO.kxpoval;
                            s.BarsDateIndex[barNum].peakOutLine = s.mKPO.LocalVal;
                        }
                    }                    
                }
                // Hands the new state back so the next call takes the incremental branch.
                io_state = s;
            }
            else
            {
                // Later calls touch only the newest bar. A new date appends an entry, and a
                // repeated date, such as an update of the forming bar, overwrites that entry's
                // prices.
                barDate = new DateTime((int)year.Last(), (int)month.Last(), (int)day.Last(), (int)hour.Last(), (int)minute.Last(), 0);
                if (!s.BarsDateIndex.Exists(x => x.Date == barDate))
                    s.BarsDateIndex.Add(new KPODrawObjects(barDate));

                barNum = s.BarsDateIndex.IndexOf(s.BarsDateIndex.Find(x => x.Date == barDate));

                s.BarsDateIndex[barNum].Open = Open.Last();
                s.BarsDateIndex[barNum].High = High.Last();
                s.BarsDateIndex[barNum].Low = Low.Last();
                s.BarsDateIndex[barNum].Close = Close.Last();
                s.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9].Last());
                

                // Example: after index 40 has been fed, another update to index 40 is fed again
                // and a new index 41 is fed, but an entry with a lower index only gets its prices
                // stored.
                if (barNum >= prevBarNum)
                {
                    s.mKPO.loadData((float)s.BarsDateIndex[barNum].Open, (float)s.BarsDateIndex[barNum].High, (float)s.BarsDateIndex[barNum].Low,
                                (float)s.BarsDateIndex[barNum].Close, barNum + 1, barNum + 1, s.BarsDateIndex[barNum].Date);

                    // With pivotSize 1 this needs barNum >= 5, while the replay needed barNum >=
                    // 3.
                    if ((barNum - (pivotSize * 3)) > 1)
                    {
                        if (s.mKPO.kpo(barNum + 1))
                        {
                            s.BarsDateIndex[barNum].KXPO = s.mKPO.kxpoval;
                            s.BarsDateIndex[barNum].peakOutLine = s.mKPO.LocalVal;                            
                            // Both ends use ChartTime(-1), so the mark is a vertical black line
                            // from 0 to HPeakValue. Output 4 carries the same value.
                            if (s.mKPO.HPeak)
                            {
                                LinePrimitive lp = new LinePrimitive();
                                lp.Point1 = new ChartPosition(new ChartTime(-1), 0);
                                lp.Point2 = new ChartPosition(new ChartTime(-1), s.mKPO.HPeakValue);
                                lp.EndsInPoint1 = true;
                                lp.EndsInPoint2 = true;
                                lp.Pen = new PrimitivePen(Color.Black, 0, 1.0);
                                lp.Tooltip = "KPO HistoPeak " + s.mKPO.HPeakValue;
                                KPOHistoPeaks = s.mKPO.HPeakValue;
                                io_primitives.Add(lp);
                            }
                            
                            // PeakOutHisto is -1 when there is no peak-out; otherwise it is how
                            // many bars back the peak lies, and barNum minus that offset indexes
                            // the peak's entry.
                            if (s.mKPO.PeakOutHisto != -1)
                            {
                                double KXPOPeak = s.BarsDateIndex[barNum - s.mKPO.PeakOutHisto].KXPO;
                                int peakOffset = s.mKPO.PeakOutHisto;
                                // The P goes below a negative peak at 1.4 times its value, for
                                // example -10 gives -14. It is green with code 2 when the current
                                // bar closes at or above its open, and gray with code -1
                                // otherwise.
                                if (KXPOPeak < 0)
                                {
                                    var cp = new ChartPosition(new ChartTime(-peakOffset), KXPOPeak + KXPOPeak * 0.4);
                                    var tp = new TextPrimitive("P", cp);
                                    if (s.BarsDateIndex[barNum].Open <= s.BarsDateIndex[barNum].Close)
                                    {
                                        tp.TextColor = Color.Green;
                                        KPOPeaks = 2;
                                    }
                                    else
                                    {
                                        tp.TextColor = Color.Gray;
                                        KPOPeaks = -1;
                                    }
                                    tp.SizeFactorMultiplier = 1.5;
                                    io_primitives.Add(tp);
                                }
                                // The P goes above a positive peak at 1.2 times its value, for
                                // example 10 gives 12. It is green with code -2 on a bar closing
                                // at or below its open, and gray with code -1 otherwise. A peak of
                                // 0 or NaN draws nothing and leaves KPOPeaks at 0.
                                if (KXPOPeak > 0)
                                {
                                    var cp = new ChartPosition(new ChartTime(-peakOffset), KXPOPeak + KXPOPeak * 0.2);
                                    var tp = new TextPrimitive("P", cp);
                                    if (s.BarsDateIndex[barNum].Open >= s.BarsDateIndex[barNum].Close)
                                    {
                                        tp.TextColor = Color.Green;
                                        KPOPeaks = -2;
                                    }
                                    else
                                    {
                                        tp.TextColor = Color.Gray;
                                        KPOPeaks = -1;
                                    }
                                    tp.SizeFactorMultiplier = 1.5;
                                    io_primitives.Add(tp);
                                }
                            }

                            // No divergence line is drawn while the KPO reports bridging. When
                            // both NegD and PosD are set, both lines are drawn and PosD's code,
                            // assigned last, is the one in PolineDiv.
                            if (s.mKPO.NegD || s.mKPO.PosD)
                            {
                                if (s.mKPO.NegD && !s.mKPO.IsBridging)
                                {
                                    // DivergeHStart and DivergeHEnd are 1-based bar numbers, so
                                    // subtracting one gives list indices. Example: barNum 50 and
                                    // start 41 give index 40, drawn 10 bars back at that bar's
                                    // KXPO.
                                    int startIndex = s.mKPO.DivergeHStart - 1;
                                    int endIndex = s.mKPO.DivergeHEnd - 1;
                                    var lp = new LinePrimitive();
                                    lp.Point1 = new ChartPosition(new ChartTime(-(barNum - startIndex)),
                                                                    s.BarsDateIndex[startIndex].KXPO);
                                    lp.Point2 = new ChartPosition(new ChartTime(-(barNum - endIndex)),
                                                                    s.BarsDateIndex[endIndex].KXPO);
                                    
                                    bool isUpBarAtEnd = s.BarsDateIndex[barNum].Open <= s.BarsDateIndex[barNum].Close;
                                    lp.EndsInPoint1 = true;
                                    lp.EndsInPoint2 = true;
                                    // Pen style 0 with code 2 on an up or flat bar, style 1 with
                                    // code 1 otherwise.
                                    if (isUpBarAtEnd)
                                    {
                                        lp.Pen = new PrimitivePen(Color.DarkGreen, 0, 1.0);
                                        PolineDiv = 2;
                                    }
                                    else
                                    {
                                        lp.Pen = new PrimitivePen(Color.DarkGreen, 1, 1.0);
                                        PolineDiv = 1;
                                    }
                                    io_primitives.Add(lp);
                                }
                                if (s.mKPO.PosD && !s.mKPO.IsBridging)
                                {
                                    int startIndex = s.mKPO.DivergeHStart - 1;
                                    int endIndex = s.mKPO.DivergeHEnd - 1;
                                    var lp = new LinePrimitive();
                                    lp.Point1 = new ChartPosition(new ChartTime(-(barNum - startIndex)),
                                                                    s.BarsDateIndex[startIndex].KXPO);
                                    lp.Point2 = new ChartPosition(new ChartTime(-(barNum - endIndex)),
                                                                    s.BarsDateIndex[endIndex].KXPO);

                                    bool isDownBarAtEnd = s.BarsDateIndex[barNum].Open >= s.BarsDateIndex[barNum].Close;
                                    lp.EndsInPoint1 = true;
                                    lp.EndsInPoint2 = true;
                                    // Pen style 0 with code -2 on a down or flat bar, style 1 with
                                    // code -1 otherwise.
                                    if (isDownBarAtEnd)
                                    {                                        
                                        lp.Pen = new PrimitivePen(Color.DarkGreen, 0, 1.0);
                                        PolineDiv = -2;
                                    }
                                    else
                                    {                                        
                                        lp.Pen = new PrimitivePen(Color.DarkGreen, 1, 1.0);
                                        PolineDiv = -1;
                                    }
                                    io_primitives.Add(lp);
                                }
                            }
                        }
                    }
                    // Updated only inside this branch, so an entry with a lower index never lowers
                    // the mark.
                    prevBarNum = barNum;
                }
            }
            // After a first call barNum is the last valid bar replayed. Outputs 2 to 4 are nonzero
            // only on a later call that produced the matching mark, and they are set before the
            // DrawPrimatives check, so the codes still reach the curves when marks are cleared.
            io_outputs[0] = s.BarsDateIndex[barNum].KXPO;
            io_outputs[1] = s.BarsDateIndex[barNum].peakOutLine;
            io_outputs[2] = PolineDiv;
            io_outputs[3] = KPOPeaks;
            io_outputs[4] = KPOHistoPeaks;
            // Marks are always built; this then empties the whole list, including anything that
            // was already in it on entry.
            if (!drawPrimitives)
                io_primitives.Clear();
        }

        /// <summary>
        /// One entry per distinct bar date, holding the bar's prices and the KPO results for it.
        /// Calculate sets Date, the prices, CQGBarDate, KXPO and peakOutLine.
        /// </summary>
        private class KPODrawObjects
        {
            public DateTime Date;
            public bool HistoPeak;
            public bool PosPeakOut;
            public bool NegPeakOut;
            public bool PosDivergence;
            public bool NegDivergence;
            public int divStart;
            public int divEnd;
            public bool DivergenceDeleted;
            public bool IsValid;
            public DateTime CQGBarDate;
            public bool FullCaled;

            /// <summary>
            /// NaN until kpo succeeds for this bar, so those bars plot as gaps.
            /// </summary>
            public double KXPO = Double.NaN;
            public double peakOutLine = Double.NaN;
            public double HistoPeakValue = Double.NaN;

            public double Open = Double.NaN;
            public double High = Double.NaN;
            public double Low = Double.NaN;
            public double Close = Double.NaN;

            public KPODrawObjects(DateTime date)
            {
                Date = date;
            }
        }
        /// <summary>
        /// Carries the bar list and the KPO from one call to the next through io_state.
        /// </summary>
        private class State : IDeepCloneable
        {
            public List<KPODrawObjects> BarsDateIndex = new List<KPODrawObjects>();
            public KPO mKPO;
            public object DeepClone()
            {
                // The clone holds the same list and KPO objects as the original, so a change made
                // through either one shows in both.
                return new State() { BarsDateIndex = BarsDateIndex, mKPO = mKPO };
            }
        }
    }
}
