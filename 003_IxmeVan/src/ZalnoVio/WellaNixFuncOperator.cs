/*
 * Feeds the host's bars into PermFunctionV95 and turns the codes of permls96C into two outputs: 1
 * on the first curve for a positive code, 1 on the second for a negative code, and NaN on both
 * during warm-up. On the first call, when no state exists, it builds the state and replays every
 * valid bar in the inputs. Later calls handle only the last bar, adding it or updating it by its
 * date and index. The number passed to PermFunctionV95 for each bar is that bar's position in the
 * state's list plus one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CQG.Operators;

namespace ZalnoVio
{
    /// <summary>
    /// The eleven @ slots are positional. The operator reads Open, High, Low and Close from slots 0
    /// to 3, month, day, year, hour and minute from 4 to 8, the time value from 9 and the index
    /// from 10.
    /// </summary>
    [CQGOperatorAttribute("WellaNixFunc(@, @, @, @, @, @, @, @, @, @, @, Length, Multiplier, OverBought, OverSold, ProximityFactor) : [curve1, curve2]", FillInvalids = false)]
    public class WellaNixFuncOperator : IOperator
    {
        /// <summary>
        /// Zero-based position in BarsDateIndex of the bar handled last; Calculate writes the
        /// outputs from this entry.
        /// </summary>
        private int barNum;
        private int prevBarNum;
        private int length;
        private int multiplier;
        private int overBought;
        private int overSold;
        private int proximityFactor;
        private bool init;
        private int perm;
        private IBarsRebuilder _barsRebuilder;

        #region IOperator Members

        /// <summary>
        /// Parses the five study inputs and throws if any is not an integer. The return value,
        /// multiplier * length, is the bar number at which permls96C stops returning -42.
        /// </summary>
        public int Initialize(IDictionary<string, string> i_params, IBarsRebuilder i_barsRebuilder)
        {
            bool result = false;
            result = int.TryParse(i_params["Length"], out length);
            if (result == false)
            {
                throw new Exception("Length cannot be parsed");
            }

            result = int.TryParse(i_params["Multiplier"], out multiplier);
            if (result == false)
            {
                throw new Exception("Multiplier cannot be parsed");
            }

            result = int.TryParse(i_params["OverBought"], out overBought);
            if (result == false)
            {
                throw new Exception("OverBought cannot be parsed");
            }

            result = int.TryParse(i_params["OverSold"], out overSold);
            if (result == false)
            {
                throw new Exception("OverSold cannot be parsed");
            }

            result = int.TryParse(i_params["ProximityFactor"], out proximityFactor);
            if (result == false)
            {
                throw new Exception("ProximityFactor cannot be parsed");
            }

            prevBarNum = -1;
            init = false;
            perm = 0;
            _barsRebuilder = i_barsRebuilder;
            

            return multiplier * length;
        }

        /// <summary>
        /// Per-chart data kept by the host between calls: entry n of BarsDateIndex matches bar n +
        /// 1 inside mPermF.
        /// </summary>
        private class State : IDeepCloneable
        {
            public object DeepClone()
            {
                // The clone holds the same list and PermFunctionV95 instance as the original, so a
                // change made through either is seen by both.
                return new State()
                {
                    BarsDateIndex = BarsDateIndex,
                    mPermF = mPermF
                };
            }
            public List<KPFDrawObjects> BarsDateIndex = new List<KPFDrawObjects>();
            
            public IxmeVan.PermFunctionV95 mPermF;
        }
        
        /// <summary>
        /// One bar's key, Date plus MinuteIndex, and its two output values.
        /// </summary>
        public class KPFDrawObjects
        {
            public DateTime Date;
            public int BarNumber;
            public DateTime CQGBarDate;
            public double longPerm;
            public double shortPerm;
            public int MinuteIndex;

            public KPFDrawObjects(DateTime date, int minuteIndex)
            {
                this.Date = date;
                this.MinuteIndex = minuteIndex;
            }
        }

        private DateTime startDate = new DateTime();

        /// <summary>
        /// Base for CQGBarDate, which adds input slot 9 read as minutes, so a value of 90 gives
        /// 01:30 on this day.
        /// </summary>
        private static DateTime _year1900 = new DateTime(1900, 1, 1);

        public void Calculate(IList<double>[] i_inputs, double[] io_outputs, ref IDeepCloneable io_state, IList<object> io_primitives)
        {
            var OpenMulti = i_inputs[0];
            var HighMulti = i_inputs[1];
            var LowMulti = i_inputs[2];
            var CloseMulti = i_inputs[3];

            // If the last bar, or the first, has NaN in all four prices, nothing is computed and
            // the outputs are left untouched.
            if (double.IsNaN(OpenMulti.Last()) && double.IsNaN(HighMulti.Last()) && double.IsNaN(LowMulti.Last()) && double.IsNaN(CloseMulti.Last()))
            {
                return;
            }
            if (double.IsNaN(OpenMulti.First()) && double.IsNaN(HighMulti.First()) && double.IsNaN(LowMulti.First()) && double.IsNaN(CloseMulti.First()))
            {
                return;
            }

            var Month = i_inputs[4];
            var Day = i_inputs[5];
            var Year = i_inputs[6];
            var hour = i_inputs[7];
            var minute = i_inputs[8];
            // Seconds are always 0, so bars within the same minute are told apart only by the
            // index in slot 10.
            var barDate = new DateTime((int)Year.Last(), (int)Month.Last(), (int)Day.Last(), (int)hour.Last(), (int)minute.Last(), 0);
            
            var state = (State)io_state;

            // On the first call there is no state, so it is built here and the whole input history
            // is replayed bar by bar.
            if (state == null)
            {
                state = new State();
                state.mPermF = new IxmeVan.PermFunctionV95(multiplier, length, overBought, overSold, proximityFactor);
                state.BarsDateIndex = new List<KPFDrawObjects>();
                prevBarNum = 0;

                for (int i = 0; i < OpenMulti.Count(); i++)
                {
                    // An invalid bar (invalids are not filled) has NaN for every input and is no bar.
                    if (double.IsNaN(OpenMulti[i]) && double.IsNaN(HighMulti[i]) && double.IsNaN(LowMulti[i]) && double.IsNaN(CloseMulti[i]))
                    {
                        continue;
                    }
                    barDate = new DateTime((int)Year[i], (int)Month[i], (int)Day[i], (int)hour[i], (int)minute[i], 0);
                    state.BarsDateIndex.Add(new KPFDrawObjects(barDate, (int)i_inputs[10][i]));
                    // The entry just added is found again by date and index; Find returns the
                    // first match, so a repeated pair resolves to the earlier entry.
                    barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate && x.MinuteIndex == ((int)i_inputs[10][i])));

                    state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9][i]);

                    // barNum + 1 is the 1-based number that PermFunctionV95 reads at data[barNum];
                    // because invalid bars are skipped without adding entries, these numbers stay
                    // consecutive.
                    state.mPermF.loadData((float)HighMulti[i], (float)LowMulti[i], (float)CloseMulti[i], (barNum + 1));
                    perm = state.mPermF.permls96C((barNum + 1));

                    // -42 is tested first because it is also negative. It gives NaN on both
                    // curves, while a positive code sets long to 1 and a negative code sets short
                    // to 1.
                    if (perm == -42)
                    {
                        state.BarsDateIndex[barNum].longPerm = double.NaN;
                        state.BarsDateIndex[barNum].shortPerm = double.NaN;
                    }
                    else if (perm > 0)
                    {
                        state.BarsDateIndex[barNum].longPerm = 1.0;
                        state.BarsDateIndex[barNum].shortPerm = 0.0;
                    }
                    else if (perm < 0)
                    {
                        state.BarsDateIndex[barNum].longPerm = 0.0;
                        state.BarsDateIndex[barNum].shortPerm = 1.0;
                    }
                    else if (perm == 0)
                    {
                        // A 0 can come back when permls96C carries forward the code of a bar that
                        // never got one; both curves are then 0.
                        state.BarsDateIndex[barNum].longPerm = 0.0;
                        state.BarsDateIndex[barNum].shortPerm = 0.0;
                    }

                    prevBarNum = barNum;
                }

                // Hands the new state to the host so the next call takes the update branch.
                io_state = state;
            }
            else
            {
                barDate = new DateTime((int)Year.Last(), (int)Month.Last(), (int)Day.Last(), (int)hour.Last(), (int)minute.Last(), 0);

                // If the date and index pair is already in the list, the host is updating that
                // bar: no entry is added, and loadData overwrites its prices if it is the newest
                // bar.
                if (!state.BarsDateIndex.Exists(x => x.Date == barDate && x.MinuteIndex == ((int)i_inputs[10].Last())))
                {
                    state.BarsDateIndex.Add(new KPFDrawObjects(barDate, (int)i_inputs[10].Last()));
                }

                barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate && x.MinuteIndex == ((int)i_inputs[10].Last())));

                state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9].Last());

                state.mPermF.loadData((float)HighMulti.Last(), (float)LowMulti.Last(), (float)CloseMulti.Last(), (barNum + 1));
                perm = state.mPermF.permls96C((barNum + 1));

                if (perm == -42)
                {
                    state.BarsDateIndex[barNum].longPerm = double.NaN;
                    state.BarsDateIndex[barNum].shortPerm = double.NaN;
                }
                else if (perm > 0)
                {
                    state.BarsDateIndex[barNum].longPerm = 1.0;
                    state.BarsDateIndex[barNum].shortPerm = 0.0;
                }
                else if (perm < 0)
                {
                    state.BarsDateIndex[barNum].longPerm = 0.0;
                    state.BarsDateIndex[barNum].shortPerm = 1.0;
                }
                else if (perm == 0)
                {
                    state.BarsDateIndex[barNum].longPerm = 0.0;
                    state.BarsDateIndex[barNum].shortPerm = 0.0;
                }

                prevBarNum = barNum;
            }


            // Only the values of the bar handled last are written out; the values of earlier bars
            // stay in the state.
            io_outputs[0] = state.BarsDateIndex[barNum].longPerm;
            io_outputs[1] = state.BarsDateIndex[barNum].shortPerm;
            
        }



        #endregion
    }
}
