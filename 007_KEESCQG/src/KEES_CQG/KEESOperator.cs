/*
 * Implements a CQG custom operator that marks KEES long and short signals on a chart and reports
 * entry and status codes as outputs. Initialize reads the six named parameters. On the first call
 * with no state, Calculate walks every valid bar of history; on later calls it processes only the
 * last bar. For each bar it maps the bar time to a bar number through State.BarsDateIndex, feeds
 * the prices to the BrivovikSwing engine and records the swing highs and lows it reports; when the
 * KEES engine signals, it calls runKEES to draw text and symbol primitives and set the codes. The
 * State object carries the swing lists and both engines between calls, while barNum and prevBarNum
 * live on the operator itself.
 */
using System;
using System.Collections.Generic;
using CQG.Operators;
using CQG.Operators.Primitives;
using System.Linq;
using CyreLio;
using BrivovikSwing;

#pragma warning disable

namespace KEES_CQG
{
    /// <summary>
    /// Calculate reads the twelve @ inputs by position: 0-3 are open, high, low and close; 4-8 are
    /// month, day, year, hour and minute; 9 is middle; 10 is ATR; 11 is the bar time in minutes.
    /// Initialize parses the six named parameters. With FillInvalids false, Calculate treats a bar
    /// whose four prices are all NaN as absent.
    /// </summary>
    [CQGOperator(@"KEES(@, @, @, @, @, @, @, @, @, @, @, @, OutsideReversal, OutsideSame, Dots, Length, Multiplier, DrawPrimatives) : [curve1, curve2, curve3]"
        , FillInvalids = false)]
    public class KEESOperator : IOperator
    {
        #region <private data>
        /// <summary>
        /// Epoch for input 11: a bar's time is this date plus that many minutes, so a value of 1440
        /// gives 1900-01-02 00:00.
        /// </summary>
        private static DateTime _year1900 = new DateTime(1900, 1, 1);
       
        /// <summary>
        /// Carries everything that must survive between Calculate calls: the per-bar records, the
        /// swing lists and the two engines. DeepClone builds a new State whose fields point at the
        /// same lists and engine objects, so a clone and its source share and mutate one set of
        /// data.
        /// </summary>
        class State : IDeepCloneable
        {
            /// <summary>
            /// Holds one record per distinct bar time, in the order the times were first seen. A
            /// record's position is the bar number given to both engines and stored with each
            /// swing.
            /// </summary>
            public List<KEESDrawObjects> BarsDateIndex;
            /// <summary>
            /// Swing highs and lows recorded from BrivovikSwing results, each with its price and
            /// bar number, appended in the order they are stored.
            /// </summary>
            public List<KeesSwing> HighSwings = new List<KeesSwing>();
            public List<KeesSwing> LowSwings = new List<KeesSwing>();
            /// <summary>
            /// Subsets of the swing lists: each time the KEES engine raises the matching signal
            /// flag, runKEES copies the latest swing in here.
            /// </summary>
            public List<KeesSwing> HighKeySwings = new List<KeesSwing>();
            public List<KeesSwing> LowKeySwings = new List<KeesSwing>();

            /// <summary>
            /// Created on the first Calculate call. Prices for every bar are loaded into both
            /// engines, which keep their own history.
            /// </summary>
            public KEES mKEES;
            public KSW mKSW;
            public object DeepClone()
            {
                return new State()
                {
                    BarsDateIndex = BarsDateIndex,
                    HighSwings = HighSwings,
                    HighKeySwings = HighKeySwings,
                    LowSwings = LowSwings,
                    LowKeySwings = LowKeySwings,
                    mKEES = mKEES,
                    mKSW = mKSW,
                };
            }
        }
        /// <summary>
        /// Per-bar record: prices and indicator values copied from the inputs, the chart time used
        /// to place primitives, and the entry and status codes runKEES last set for that bar.
        /// </summary>
        class KEESDrawObjects
        {
            public DateTime Date;
            public int BarNumber;
            public DateTime CQGBarDate;

            public double Open;
            public double High;
            public double Low;
            public double Close;
            public double Middle;
            public double ATR;
            public double keesEntry;
            public double keesStatus;
            public KEESDrawObjects(DateTime date)
            {
                this.Date = date;
            }
        }

        /// <summary>
        /// Fixed settings passed to the KEES and KSW constructors; no parameter changes them.
        /// </summary>
        int PivotSize = 1;
        int FXRule = 1;
        int PullBackPeaks = 5;
        bool reversal1stEntry = true;
        
        /// <summary>
        /// Initialize sets each of these from a parameter equal to 1; any other integer gives
        /// false.
        /// </summary>
        bool outsideReversal;
        bool outsideSame;
        bool dots;

        /// <summary>
        /// Parsed from the Length and Multiplier parameters and passed as they are to the KEES
        /// constructor.
        /// </summary>
        int length;
        int multiplier;

        /// <summary>
        /// When false, Calculate empties io_primitives at the end of each call, so only the outputs
        /// carry results.
        /// </summary>
        bool drawPrimitives;

        /// <summary>
        /// barNum is the bar number being processed; prevBarNum is the highest bar processed on the
        /// update path. Both sit on the operator, not in State, so DeepClone does not carry them.
        /// </summary>
        int barNum;
        int prevBarNum;
        /// <summary>
        /// Initialize does not set these, so they keep false when they are handed to the engines.
        /// </summary>
        bool r3rdClass;
        bool useInsides;
        bool alternateSignals;
        bool newbar;

        /// <summary>
        /// Per-bar scratch values; Calculate zeroes or clears them before each bar's swing
        /// calculation.
        /// </summary>
        float hPeak;
        bool SwingHPeak;
        float SwingStartBar;
        float endBar;
        float start2Bar;
        float startP;
        float start2P;

        bool delLast;
        bool del2ndLast;
        int SwingDelTag;
        bool drawNew;
        bool needReCall;

        private IBarsRebuilder _barsRebuilder;

        /// <summary>
        /// Appends a swing high at barNum, taking the price from the KSW price series. It skips the
        /// swing when the most recently stored high is already at that bar. Only the last entry is
        /// compared, so a matching bar further back does not block it.
        /// </summary>
        void StoreHighSwing(int barNum, State state)
        {
			if(state.HighSwings.Count>0)
			{
				if(state.HighSwings[state.HighSwings.Count-1].barnumber != barNum) // Do not allow two swings at the same bar.
				{
					state.HighSwings.Add(new KeesSwing(state.mKSW.prices[barNum].High, barNum));
				}
			}
			else
			{
				state.HighSwings.Add(new KeesSwing(state.mKSW.prices[barNum].High, barNum));
			}

                 
        }
        /// <summary>
        /// Low-side counterpart of StoreHighSwing, taking the bar's Low from the KSW price series.
        /// </summary>
        void StoreLowSwing(int barNum, State state)
        {
			if(state.LowSwings.Count>0)
			{
				if(state.LowSwings[state.LowSwings.Count-1].barnumber != barNum)// Do not allow two swings at the same bar.
				{
					state.LowSwings.Add(new KeesSwing(state.mKSW.prices[barNum].Low, barNum));
				}
			}
			else
			{
				state.LowSwings.Add(new KeesSwing(state.mKSW.prices[barNum].Low, barNum));
			}

             
        }

        /// <summary>
        /// Returns the highest price among up to NumSwingsBack swings ending at the second-to-last
        /// entry. When the list is not longer than NumSwingsBack, it looks at every earlier entry
        /// instead. It needs at least two swings, or the first index read is out of range. Example:
        /// with 6 swings and NumSwingsBack 3, it scans indices 4, 3 and 2.
        /// </summary>
        private double FindMaxSwing( List<KeesSwing> swings, int NumSwingsBack, int startBarNumber)
        {
            int offset = 2;// don't look at the current swing.
            double max = swings[swings.Count - offset].price;
            if (swings.Count > NumSwingsBack)
            {
                // Counts down NumSwingsBack entries; because Count > NumSwingsBack, the lowest
                // index read is Count - 1 - NumSwingsBack, which is zero or above.
                for (var i = (swings.Count-offset); i > (swings.Count - (offset + NumSwingsBack)); i--)
                {
                    if(swings[i].price > max)
                    {
                        max = swings[i].price;
                    }
                }
            }
            else
            {
                // Shorter list: scans every entry from the second-to-last down to index 0.
                for (var i = (swings.Count - offset); i >= 0; i--)
                {
                    if (swings[i].price > max)
                    {
                        max = swings[i].price;
                    }
                }
            }
            return max;
        }
        /// <summary>
        /// Same scan as FindMaxSwing, keeping the lowest price instead of the highest.
        /// </summary>
        private double FindMinSwing(List<KeesSwing> swings, int NumSwingsBack, int startBarNumber)
        {
            int offset = 2;// don't look at the current swing.
            double min = swings[swings.Count - offset].price;
            if (swings.Count > NumSwingsBack)
            {
                for (var i = (swings.Count - offset); i > (swings.Count - (offset + NumSwingsBack)); i--)
                {
                    if (swings[i].price < min)
                    {
                        min = swings[i].price;
                    }
                }
            }
            else
            {
                for (var i = (swings.Count - offset); i >= 0; i--)
                {
                    if (swings[i].price < min)
                    {
                        min = swings[i].price;
                    }
                }
            }
            return min;
        }

        /// <summary>
        /// Decides whether the newest swing counts as a first long signal. It compares the last
        /// swing's price with NumSwingsBack swings, starting StartingIndex back from the end, and
        /// counts those it is strictly above. If at least MinNumSwings qualify, it is not first and
        /// the method returns false. Example: with 10 swings and arguments (4, 1, 1), checkSwing is
        /// 8, indices 8, 7, 6 and 5 are checked, and one lower earlier swing is enough to return
        /// false.
        /// </summary>
        private bool isFirstLongSignal(List<KeesSwing> swings, int NumSwingsBack, int StartingIndex, int MinNumSwings)
        {
            // set the first swing to be that latest swing price (the one considered when we got the long signal  
            int checkSwing = swings.Count - 1 - StartingIndex;
            int count = 0;
            // in cases where we have a strong signal (PullBackAndExceed) we don't need to do this.
            if (NumSwingsBack == 0 && StartingIndex == 0 && MinNumSwings == 0) return false; 

            // do not have enough swings for the calculation so this must be the first
            if (checkSwing < 0 || checkSwing - NumSwingsBack < 0) return true;

            // The guard above keeps the lowest index read at 1 or more. Example: with 5 swings and
            // (4, 1, 1), checkSwing is 3, 3 - 4 is negative, and the method has already returned
            // true.
            for (var i = checkSwing; i > (checkSwing - NumSwingsBack); i--)
            {
                // swings[Count - 1] is the newest swing. With StartingIndex 1 it is left out of
                // the range it is compared against.
                if (swings[swings.Count - 1].price > swings[i].price) count++;
            }
            // Example: with MinNumSwings 1, a single earlier swing below the newest is enough for
            // false.
            if (count >= MinNumSwings) return false;
            else return true;
        }
        /// <summary>
        /// Mirror of isFirstLongSignal using "strictly below".
        /// </summary>
        private bool isFirstShortSignal(List<KeesSwing> swings, int NumSwingsBack, int StartingIndex, int MinNumSwings)
        {
            // set the first swing to be that latest swing price (the one considered when we got the long signal  
            int checkSwing = swings.Count - 1 - StartingIndex;
            int count = 0;
            // in cases where we have a strong signal (PullBackAndExceed) we don't need to do this.
            if (NumSwingsBack == 0 && StartingIndex == 0 && MinNumSwings == 0) return false;

            // do not have enough swings for the calculation so this must be the first
            if (checkSwing < 0 || checkSwing - NumSwingsBack < 0) return true;

            {
                // Same index range and thresholds as the long check.
                for (var i = checkSwing; i > (checkSwing - NumSwingsBack); i--)
                {
                    // Counts earlier swings that the newest swing is strictly below.
                    if (swings[swings.Count - 1].price < swings[i].price) count++;
                }
                if (count >= MinNumSwings) return false;
                else return true;
            }
        }
        #endregion

     
        /// <summary>
        /// Parses each parameter with int.TryParse and throws if any value is not an integer; a key
        /// absent from the dictionary makes the indexer throw. Also resets the bar counters and
        /// keeps the rebuilder reference.
        /// </summary>
        public Int32 Initialize(IDictionary<string, string> i_params, IBarsRebuilder i_barsRebuilder)
        {
            var success = true;
            var checkValue = 0;
            success = int.TryParse(i_params["OutsideReversal"], out checkValue);
            if (!success)
                throw new Exception("OutsideReversal Period cannot be parsed");
            outsideReversal = (checkValue == 1);


            checkValue = 0;
            success = int.TryParse(i_params["OutsideSame"], out checkValue);
            if (!success)
                throw new Exception("OutsideSame Period cannot be parsed");
            outsideSame = (checkValue == 1);

            checkValue = 0;
            success = int.TryParse(i_params["Dots"], out checkValue);
            if (!success)
                throw new Exception("Dots cannot be parsed");
            dots = (checkValue == 1);

            // Length and Multiplier are read straight into the fields; any integer, including zero
            // or a negative number, is accepted.
            success = int.TryParse(i_params["Length"], out length);
            if (!success)
                throw new Exception("Length cannot be parsed");

            success = int.TryParse(i_params["Multiplier"], out multiplier);
            if (!success)
                throw new Exception("Multiplier cannot be parsed");

            checkValue = 0;
            success = int.TryParse(i_params["DrawPrimatives"], out checkValue);
            if (!success)
                throw new Exception("Draw Primatives cannot be parsed");
            drawPrimitives = (checkValue == 1);

            // prevBarNum starts at -1 here; the first Calculate call sets it to 0 before its
            // history loop.
            barNum = 0;
            prevBarNum = -1;

            _barsRebuilder = i_barsRebuilder;
            return 84;
        }

        /// <summary>
        /// The host calls this with the input series. io_state is null on the first call, which
        /// triggers a rebuild from all history; afterwards it carries the State stored at the end
        /// of that branch, and only the last value of each input is used. keesEntry and keesStatus
        /// start at 0 on each call and are written to outputs 1 and 2.
        /// </summary>
        public void Calculate(IList<double>[] i_inputs, double[] io_outputs, ref IDeepCloneable io_state, IList<object> io_primitives)
        {
            var open = i_inputs[0];
            var high = i_inputs[1];
            var low = i_inputs[2];
            var close = i_inputs[3];

            // If the first bar or the last bar has all four prices NaN, the call returns before
            // any state, primitive or output is touched.
            if (Double.IsNaN(open[0]) && Double.IsNaN(high[0]) && Double.IsNaN(low[0]) && Double.IsNaN(close[0]))
                return;

            if (Double.IsNaN(open.Last()) && Double.IsNaN(high.Last()) && Double.IsNaN(low.Last()) && Double.IsNaN(close.Last()))
                return;

            var month = i_inputs[4];
            var day = i_inputs[5];
            var year = i_inputs[6];
            var hour = i_inputs[7];
            var minute = i_inputs[8];

            var middle = i_inputs[9];
            var ATR = i_inputs[10];
            // Both branches below reassign barDate from input 11 before reading it.
            DateTime barDate = new DateTime(
                  (int)year.Last(),
                  (int)month.Last(),
                  (int)day.Last(),
                  (int)hour.Last(),
                  (int)minute.Last(),
                  0);
            //cast state as I pass it always.
            State state = (State)io_state;

            // These stay 0 unless runKEES sets them. In the history loop they are shared across
            // bars, so after the loop they hold the last codes any bar produced.
            double keesEntry = 0;
            double keesStatus = 0;
            // either calculate and pass back the state or go get the state from the input.
            if (state == null)
            {
                state = new State();
                state.HighSwings = new List<KeesSwing>();
                state.LowSwings = new List<KeesSwing>();
                state.HighKeySwings = new List<KeesSwing>();
                state.LowKeySwings = new List<KeesSwing>();
                // initialize state here
                state.mKEES = new KEES(PivotSize,
                        length,
                        multiplier,
                        FXRule, r3rdClass, PullBackPeaks,
                        useInsides,
                        reversal1stEntry,
                        5, // PinSize
                        1, // TrialKEESNoPull,
                        alternateSignals,
                        outsideReversal,
                        outsideSame
                        );
                // KSW gets the same PivotSize and useInsides values as KEES.
                state.mKSW = new KSW(PivotSize, useInsides);
                // BarsDateIndex starts empty here, so bar numbers count from 0 in the order
                // distinct times appear in the history.
                state.BarsDateIndex = new List<KEESDrawObjects>();

                // Stays 0 through the whole loop, so the update path on the next call accepts any
                // bar number.
                prevBarNum = 0;
                // Walks the input bars from index 0 upward, loading each bar into both engines
                // before running their calculations for that bar.
                for (var i = 0; i < open.Count; i++)
                {
                    // An invalid bar (invalids are not filled) has NaN for every input and is no bar.
                    if (Double.IsNaN(open[i]) && Double.IsNaN(high[i]) && Double.IsNaN(low[i]) && Double.IsNaN(close[i]))
                        continue;
                    // The bar time comes from input 11, not from the calendar inputs. Example: 60
                    // minutes gives 1900-01-01 01:00.
                    var ts = TimeSpan.FromMinutes(i_inputs[11][i]);
                    barDate = _year1900 + ts;
                    // A time already in the list reuses its record, so two input bars with the
                    // same time share one bar number, and the later bar overwrites the values.
                    if (!state.BarsDateIndex.Exists(x => x.Date == barDate))
                        state.BarsDateIndex.Add(new KEESDrawObjects(barDate));
                   
                    // A linear search finds the record's position, which becomes the bar number
                    // for this input bar.
                    barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate));
                    state.BarsDateIndex[barNum].Open = open[i];
                    state.BarsDateIndex[barNum].High = high[i];
                    state.BarsDateIndex[barNum].Low = low[i];
                    state.BarsDateIndex[barNum].Close = close[i];
                    state.BarsDateIndex[barNum].Middle = middle[i];
                    state.BarsDateIndex[barNum].ATR = ATR[i];
                    state.BarsDateIndex[barNum].CQGBarDate = barDate;

                    // BrivovikSwing initialization:
                    state.mKSW.loadData((float)open[i], (float)high[i], (float)low[i], (float)close[i], barNum);
                    // CyreLio Initialization:
                    state.mKEES.loadData((float)open[i], (float)high[i], (float)low[i], (float)close[i], barNum + 1, barNum + 1);
                    // The scratch fields are cleared before each bar's swing step.
                    hPeak = 0f;
                    SwingStartBar = 0f;
                    endBar = 0f;
                    start2Bar = 0f;
                    startP = 0f;
                    start2P = 0f;

                    delLast = false;
                    del2ndLast = false;
                    SwingDelTag = 0;
                    drawNew = false;
                    needReCall = false;

                    // BrivovikSwing calc:
                    if (state.mKSW.runBrivovikSwing(barNum))
                    {
                        // peakCode says which swings the engine has just confirmed; StartBar,
                        // Start2Bar and Start3Bar are offsets back from barNum. Code 1 stores a
                        // low at StartBar and -1 a high. Codes 2 and -2 store a pair, and 3 and -3
                        // store three alternating swings, written in the order Start3Bar,
                        // Start2Bar, StartBar. Any other code stores nothing.
                        if (state.mKSW.peakCode == 1) StoreLowSwing(barNum - state.mKSW.StartBar, state);
                        else if (state.mKSW.peakCode == -1) StoreHighSwing(barNum - state.mKSW.StartBar, state);
                        else if (state.mKSW.peakCode == -2)
                        {
                            // Example: with barNum 20, Start2Bar 5 and StartBar 2, this stores a
                            // low at bar 15 and a high at bar 18.
                            StoreLowSwing(barNum - state.mKSW.Start2Bar, state);
                            StoreHighSwing(barNum - state.mKSW.StartBar, state);
                        }
                        else if (state.mKSW.peakCode == 2)
                        {
                            StoreHighSwing(barNum - state.mKSW.Start2Bar, state);
                            StoreLowSwing(barNum - state.mKSW.StartBar, state);
                        }
                        else if (state.mKSW.peakCode == 3)
                        {
                            StoreHighSwing(barNum - state.mKSW.Start3Bar, state);
                            StoreLowSwing(barNum - state.mKSW.Start2Bar, state);
                            StoreHighSwing(barNum - state.mKSW.StartBar, state);
                        }
                        else if (state.mKSW.peakCode == -3)
                        {
                            StoreLowSwing(barNum - state.mKSW.Start3Bar, state);
                            StoreHighSwing(barNum - state.mKSW.Start2Bar, state);
                            StoreLowSwing(barNum - state.mKSW.StartBar, state);
                        }

                    }

                    // KEES runs only from bar number 4 onward, that is, from the fifth recorded
                    // bar.
                    if (barNum > 3)
                    {
                        // KEES is addressed with barNum + 1, matching the number it was loaded
                        // with, while KSW uses barNum itself.
                        if (state.mKEES.kees(barNum + 1, 2, true))
                        {
                            runKEES(barNum, state, io_primitives, ref keesEntry, ref keesStatus);
                            // Primitives drawn while barNum is below 42 are dropped. Clear empties
                            // the whole list, including anything added at earlier bars. Codes that
                            // runKEES set for those bars are kept.
                            if (barNum < 42)
                            {
                                io_primitives.Clear();
                            }
                        }
                    }
                }
                // Stored so the host passes this State back on later calls, which then take the
                // else branch.
                io_state = state;
            }
            else
            {
                // Update path: only the last bar of each input is processed.
                var ts = TimeSpan.FromMinutes(i_inputs[11].Last());
                barDate = _year1900 + ts;
                // A new time appends a record; a repeated time, meaning the same bar updated
                // again, finds its record and overwrites it.
                if (!state.BarsDateIndex.Exists(x => x.Date == barDate))
                {
                    state.BarsDateIndex.Add(new KEESDrawObjects(barDate));
                }
                // The last bar's position in BarsDateIndex becomes its bar number, just as in the
                // history loop.
                barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate));
                state.BarsDateIndex[barNum].Open = open.Last();
                state.BarsDateIndex[barNum].High = high.Last();
                state.BarsDateIndex[barNum].Low = low.Last();
                state.BarsDateIndex[barNum].Close = close.Last();
                state.BarsDateIndex[barNum].Middle = middle.Last();
                state.BarsDateIndex[barNum].ATR = ATR.Last();
                state.BarsDateIndex[barNum].CQGBarDate = barDate;

                // Prices are loaded into both engines even when the bar number is below
                // prevBarNum; in that case the swing and KEES steps below are skipped.
                state.mKSW.loadData((float)open.Last(), (float)high.Last(), (float)low.Last(), (float)close.Last(), barNum);
                // CyreLio Initialization:
                state.mKEES.loadData((float)open.Last(), (float)high.Last(), (float)low.Last(), (float)close.Last(), barNum + 1, barNum + 1);

                // When barNum equals prevBarNum, the call is a repeat of the current bar and is
                // recalculated; a bar number lower than prevBarNum is not.
                if (barNum >= prevBarNum)
                {
                    hPeak = 0f;
                    SwingStartBar = 0f;
                    endBar = 0f;
                    start2Bar = 0f;
                    startP = 0f;
                    start2P = 0f;

                    delLast = false;
                    del2ndLast = false;
                    SwingDelTag = 0;
                    drawNew = false;
                    needReCall = false;

                    // BrivovikSwing calc:
                    if (state.mKSW.runBrivovikSwing(barNum))
                    {
                        // Swing recording here matches the history loop, case for case.
                        if (state.mKSW.peakCode == 1) StoreLowSwing(barNum - state.mKSW.StartBar, state);
                        else if (state.mKSW.peakCode == -1) StoreHighSwing(barNum - state.mKSW.StartBar, state);
                        else if (state.mKSW.peakCode == -2)
                        {
                            StoreLowSwing(barNum - state.mKSW.Start2Bar, state);
                            StoreHighSwing(barNum - state.mKSW.StartBar, state);
                        }
                        else if (state.mKSW.peakCode == 2)
                        {
                            StoreHighSwing(barNum - state.mKSW.Start2Bar, state);
                            StoreLowSwing(barNum - state.mKSW.StartBar, state);
                        }
                        else if (state.mKSW.peakCode == 3)
                        {
                            StoreHighSwing(barNum - state.mKSW.Start3Bar, state);
                            StoreLowSwing(barNum - state.mKSW.Start2Bar, state);
                            StoreHighSwing(barNum - state.mKSW.StartBar, state);
                        }
                        else if (state.mKSW.peakCode == -3)
                        {
                            StoreLowSwing(barNum - state.mKSW.Start3Bar, state);
                            StoreHighSwing(barNum - state.mKSW.Start2Bar, state);
                            StoreLowSwing(barNum - state.mKSW.StartBar, state);
                        }

                    }

                    if (barNum > 3)
                    {
                        // The same barNum + 1 addressing and bar-4 threshold apply as in the
                        // history loop, but primitives are never dropped here for low bar numbers.
                        if (state.mKEES.kees(barNum + 1, 2, true))
                        {
                            runKEES(barNum, state, io_primitives, ref keesEntry, ref keesStatus);
                        }
                    }
                    // Records the highest bar processed, so later calls for older bar numbers skip
                    // the calculation.
                    prevBarNum = barNum;
                }

            }

            // This also removes any primitives runKEES added during this call.
            if (!drawPrimitives)
            {
                io_primitives.Clear();
            }


            // Output 0 is never written here. Outputs 1 and 2 carry the entry code and status
            // code.
            io_outputs[1] = keesEntry;
            io_outputs[2] = keesStatus;
        }

        /// <summary>
        /// Turns the KEES engine's flags for the current bar into chart primitives and codes. On a
        /// long or short signal flag, it records the latest swing as a key swing. Once more than
        /// two key swings exist, it picks a colour and entry code from the perm flags and from
        /// whether the swing passes both first-signal tests. If dots is on, it then adds status
        /// symbols at the bar's middle value. Later assignments overwrite earlier ones, so short
        /// entry codes replace long ones from the same call.
        /// </summary>
        private void runKEES(int barNum, State state, IList<object> io_primitives, ref double keesEntry, ref double keesStatus)
        {
            #region <Entries>
            
            // Entries for the long side begin when the KEES engine's lSIG_81 flag is set.
            if (state.mKEES.lSIG_81)
            {
                // get low bar number
                var low = state.LowSwings.Count - 1;
                if (state.LowKeySwings.Count > 0)
                {
                    // Repeated signals on the same swing add it only once.
                    if (state.LowKeySwings[state.LowKeySwings.Count - 1].price != state.LowSwings[low].price || 
                        state.LowKeySwings[state.LowKeySwings.Count - 1].barnumber != state.LowSwings[low].barnumber)// This allows different swings that are equal in price, and no duplicates
                    {
                        state.LowKeySwings.Add(state.LowSwings[low]);
                    }
                }
                else
                {
                    state.LowKeySwings.Add(state.LowSwings[low]);
                }

                // Entries start only once at least three key lows exist.
                if (state.LowKeySwings.Count > 2)
                {
                    // high signal is pull back pattern. The first signals are the long ones.
                    // Signals are filtered according to whether its the first.
                    // not the first if: new low > the brivovik swing 1 - 4 bars ago, and a recent kees low.
                    // first signal: new low < one of the last four brivovik swing lows.
                    if (!isFirstLongSignal(state.LowSwings, 4, 1, 1)
                        && !isFirstLongSignal(state.LowKeySwings, 2, 1, 1))
                    {// or different conditions are met: new low < last kees low by two bars
                        if (state.mKEES.lperm1)
                        {
                            // The label sits a quarter ATR below the bar's low: a Low of 100 with
                            // ATR 2 places it at 99.5.
                            var drawLong = new TextPrimitive("L", new ChartPosition(new ChartTime(state.BarsDateIndex[barNum].CQGBarDate, 0, 0),
                                state.BarsDateIndex[barNum].Low - (state.BarsDateIndex[barNum].ATR / 4)));
                            drawLong.TextColor = System.Drawing.Color.Blue;
                            drawLong.SizeFactorMultiplier = 1.5;
                            io_primitives.Add(drawLong);
                            // send an entry here!
                            keesEntry = 3;
                            state.BarsDateIndex[barNum].keesEntry = keesEntry;

                        }
                        // Checked after lperm1, so when both hold, two labels are added and the
                        // entry code ends at 2.
                        if (state.mKEES.lperm2 || state.mKEES.lperm3)
                        {
                            var drawLong = new TextPrimitive("L", new ChartPosition(new ChartTime(state.BarsDateIndex[barNum].CQGBarDate, 0, 0),
                                state.BarsDateIndex[barNum].Low - state.BarsDateIndex[barNum].ATR / 4d));
                            drawLong.TextColor = System.Drawing.Color.Cyan;
                            drawLong.SizeFactorMultiplier = 1.5;
                            io_primitives.Add(drawLong);
                            // send an entry here!
                            keesEntry = 2;
                            state.BarsDateIndex[barNum].keesEntry = keesEntry;

                        }
                    }
                    else
                    {
                        // if we don't need to filter, just draw the entry.
                        if(state.mKEES.lperm1 || state.mKEES.lperm2 || state.mKEES.lperm3)
                        {
                            // Unfiltered first signal: green label and entry code 1 for any of the
                            // three perm flags.
                            var drawLong = new TextPrimitive("L", new ChartPosition(new ChartTime(state.BarsDateIndex[barNum].CQGBarDate, 0, 0), 
                                state.BarsDateIndex[barNum].Low-(state.BarsDateIndex[barNum].ATR/4)));
                            drawLong.TextColor = System.Drawing.Color.Green;
                            drawLong.SizeFactorMultiplier = 1.5;
                            io_primitives.Add(drawLong);
                            // send an entry here!
                            keesEntry = 1;
                            state.BarsDateIndex[barNum].keesEntry = keesEntry;
                        }
                    }
                }
            }
            // The short side uses the same key-swing bookkeeping as the long side, driven by
            // sSIG_81 and swing highs.
            if (state.mKEES.sSIG_81)
            {
                // Index of the latest recorded swing high; HighSwings must hold at least one swing
                // when this flag is set.
                var high = state.HighSwings.Count - 1;
                if (state.HighKeySwings.Count > 0)
                {
                    if (state.HighKeySwings[state.HighKeySwings.Count - 1].price != state.HighSwings[high].price ||
                        state.HighKeySwings[state.HighKeySwings.Count - 1].barnumber != state.HighSwings[high].barnumber)// This allows different swings that are equal in price, and no duplicates
                    {
                        state.HighKeySwings.Add(state.HighSwings[high]);
                    }
                }
                else
                {
                    state.HighKeySwings.Add(state.HighSwings[high]);
                }
                // As on the long side, at least three key highs must exist before any short label
                // is drawn.
                if (state.HighKeySwings.Count > 2)
                {
                    // Filtered when the newest high is below at least one of the four highs before
                    // it and the newest key high is below at least one of the two key highs before
                    // it.
                    if (!isFirstShortSignal(state.HighSwings, 4, 1, 1)
                        && !isFirstShortSignal(state.HighKeySwings, 2, 1, 1))
                    {// or different conditions are met: new low < last kees low by two bars
                        if (state.mKEES.sperm1)
                        {
                            // Short labels sit a quarter ATR above the bar's high: a High of 100
                            // with ATR 2 places the label at 100.5.
                            var drawShort = new TextPrimitive("S", new ChartPosition(new ChartTime(state.BarsDateIndex[barNum].CQGBarDate, 0, 0),
                                state.BarsDateIndex[barNum].High + (state.BarsDateIndex[barNum].ATR / 4)));
                            drawShort.TextColor = System.Drawing.Color.Magenta;
                            drawShort.SizeFactorMultiplier = 1.5;
                            io_primitives.Add(drawShort);

                            // Short codes are negative: -3 for sperm1, -2 for sperm2 or sperm3,
                            // and -1 when unfiltered. Because this block runs after the long one,
                            // a short code replaces any long code from the same call.
                            keesEntry = -3;
                            state.BarsDateIndex[barNum].keesEntry = keesEntry;

                        }
                        if (state.mKEES.sperm2 || state.mKEES.sperm3)
                        {
                            var drawShort = new TextPrimitive("S", new ChartPosition(new ChartTime(state.BarsDateIndex[barNum].CQGBarDate, 0, 0),
                                state.BarsDateIndex[barNum].High + (state.BarsDateIndex[barNum].ATR / 4)));
                            drawShort.TextColor = System.Drawing.Color.Red;
                            drawShort.SizeFactorMultiplier = 1.5;
                            io_primitives.Add(drawShort);

                            // Checked after sperm1, so when both hold, two labels are added and
                            // the entry code ends at -2.
                            keesEntry = -2;
                            state.BarsDateIndex[barNum].keesEntry = keesEntry;

                        }
                    }
                    else
                    {
                        // Unfiltered first short signal: orange label and entry code -1 for any of
                        // the three perm flags.
                        if (state.mKEES.sperm1 || state.mKEES.sperm2 || state.mKEES.sperm3)
                        {
                            var drawShort = new TextPrimitive("S", new ChartPosition(new ChartTime(state.BarsDateIndex[barNum].CQGBarDate, 0, 0),
                                state.BarsDateIndex[barNum].High + (state.BarsDateIndex[barNum].ATR / 4)));
                            drawShort.TextColor = System.Drawing.Color.Orange;
                            drawShort.SizeFactorMultiplier = 1.5;
                            io_primitives.Add(drawShort);
                            keesEntry = -1;
                            state.BarsDateIndex[barNum].keesEntry = keesEntry;
                        }
                    }
                }
            }
            #endregion

            ChartPosition position;
            // Status symbols are placed at the bar's chart time and its Middle input value.
            if (state.mKEES.Newbar || barNum == prevBarNum)
            {
                position = new ChartPosition(new ChartTime(state.BarsDateIndex[barNum].CQGBarDate, 0, 0),
                state.BarsDateIndex[barNum].Middle);
            }
            else
            {
                position = new ChartPosition(new ChartTime(state.BarsDateIndex[barNum].CQGBarDate, 0, 0),
                state.BarsDateIndex[barNum].Middle);
            }
            // Long status symbols use a hollow TriangleUp with an Ent tooltip when UpC and lbuy
            // both hold, and a filled triangle otherwise. The codes are 4 or 3 for lperm1, and 2
            // or 1 for lperm2 or lperm3.
            if (dots)
            {

                if (state.mKEES.lperm1 || state.mKEES.lperm2 || state.mKEES.lperm3)
                {
                    if (state.mKEES.lperm1)
                    {
                        if (state.mKEES.UpC && state.mKEES.lbuy)
                        {
                            if (state.mKEES.Newbar)
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUp, position);
                                symbol.Tooltip = "KEES L1 Ent";
                                symbol.Color = System.Drawing.Color.Blue;
                                io_primitives.Add(symbol);
                            }
                            else
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUp, position);
                                symbol.Tooltip = "KEES L1 Ent";
                                symbol.Color = System.Drawing.Color.Blue;
                                io_primitives.Add(symbol);
                            }
                            // send status update here! 
                            keesStatus = 4;
                            state.BarsDateIndex[barNum].keesStatus = keesStatus;
                        }
                        else
                        {
                            if (state.mKEES.Newbar)
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUpFilled, position);
                                symbol.Tooltip = "KEES L1";
                                symbol.Color = System.Drawing.Color.Blue;
                                io_primitives.Add(symbol);
                            }
                            else
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUpFilled, position);
                                symbol.Tooltip = "KEES L1";
                                symbol.Color = System.Drawing.Color.Blue;
                                io_primitives.Add(symbol);
                            }
                            // send status update here! 
                            keesStatus = 3;
                            state.BarsDateIndex[barNum].keesStatus = keesStatus;
                        }
                    }
                    // Runs after the lperm1 group, so a bar where both hold gets two symbols and
                    // ends with status 2 or 1.
                    if (state.mKEES.lperm2 || state.mKEES.lperm3)
                    {
                        if (state.mKEES.UpC && state.mKEES.lbuy)
                        {
                            if (state.mKEES.Newbar)
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUp, position);
                                symbol.Tooltip = "KEES L2 Ent";
                                symbol.Color = System.Drawing.Color.Cyan;
                                io_primitives.Add(symbol);
                            }
                            else
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUp, position);
                                symbol.Tooltip = "KEES L2 Ent";
                                symbol.Color = System.Drawing.Color.Cyan;
                                io_primitives.Add(symbol);
                            }
                            // send status update here! 
                            keesStatus = 2;
                            state.BarsDateIndex[barNum].keesStatus = keesStatus;
                        }
                        else
                        {
                            if (state.mKEES.Newbar)
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUpFilled, position);
                                symbol.Tooltip = "KEES L2";
                                symbol.Color = System.Drawing.Color.Cyan;
                                io_primitives.Add(symbol);
                            }
                            else
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUpFilled, position);
                                symbol.Tooltip = "KEES L2";
                                symbol.Color = System.Drawing.Color.Cyan;
                                io_primitives.Add(symbol);
                            }
                            // send status update here! 
                            keesStatus = 1;
                            state.BarsDateIndex[barNum].keesStatus = keesStatus;
                        }
                    }
                    // Returning here means that on a bar where any long perm flag holds and dots
                    // is on, no short symbols or short status are produced.
                    return;
                }

            }
            // Reached with dots on only when no long perm flag holds. Short status codes mirror
            // the long ones with a negative sign.
            if (dots)
            {

                #region SHORTS

                if (state.mKEES.sperm1 || state.mKEES.sperm2 || state.mKEES.sperm3)
                {
                    if (state.mKEES.sperm1)
                    {
                        // The Ent tooltip and hollow triangle are used only when DownC and sbuy
                        // are both true; status is then -4, and -3 otherwise.
                        if (state.mKEES.DownC && state.mKEES.sbuy)
                        {
                            if (state.mKEES.Newbar)
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUp, position);
                                symbol.Tooltip = "KEES S1 Ent";
                                symbol.Color = System.Drawing.Color.Magenta;
                                io_primitives.Add(symbol);
                            }
                            else
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUp, position);
                                symbol.Tooltip = "KEES S1 Ent";
                                symbol.Color = System.Drawing.Color.Magenta;
                                io_primitives.Add(symbol);
                            }
                            // send status update here! 
                            keesStatus = -4;
                            state.BarsDateIndex[barNum].keesStatus = keesStatus;
                        }
                        else
                        {
                            if (state.mKEES.Newbar)
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUpFilled, position);
                                symbol.Tooltip = "KEES S1";
                                symbol.Color = System.Drawing.Color.Magenta;
                                io_primitives.Add(symbol);
                            }
                            else
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUpFilled, position);
                                symbol.Tooltip = "KEES S1";
                                symbol.Color = System.Drawing.Color.Magenta;
                                io_primitives.Add(symbol);
                            }
                            // send status update here! 
                            keesStatus = -3;
                            state.BarsDateIndex[barNum].keesStatus = keesStatus;
                        }
                    }
                    // Runs after the sperm1 group, so a bar where both hold gets two symbols and
                    // ends with status -2 or -1.
                    if (state.mKEES.sperm2 || state.mKEES.sperm3)
                    {
                        if (state.mKEES.DownC && state.mKEES.sbuy)
                        {
                            if (state.mKEES.Newbar)
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUp, position);
                                symbol.Tooltip = "KEES S2 Ent";
                                symbol.Color = System.Drawing.Color.Red;
                                io_primitives.Add(symbol);
                            }
                            else
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUp, position);
                                symbol.Tooltip = "KEES S2 Ent";
                                symbol.Color = System.Drawing.Color.Red;
                                io_primitives.Add(symbol);
                            }
                            // send status update here! 
                            keesStatus = -2;
                            state.BarsDateIndex[barNum].keesStatus = keesStatus;
                        }
                        else
                        {
                            if (state.mKEES.Newbar)
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUpFilled, position);
                                symbol.Tooltip = "KEES S2";
                                symbol.Color = System.Drawing.Color.Red;
                                io_primitives.Add(symbol);
                            }
                            else
                            {
                                var symbol = new SymbolPrimitive(SymbolType.TriangleUpFilled, position);
                                symbol.Tooltip = "KEES S2";
                                symbol.Color = System.Drawing.Color.Red;
                                io_primitives.Add(symbol);
                            }
                            // send status update here! 
                            keesStatus = -1;
                            state.BarsDateIndex[barNum].keesStatus = keesStatus;
                        }
                    }
                }
                #endregion
            }
        }
    }
}
