/*
 * Computes the study bar by bar. Each call receives the price and time series and keeps one
 * KPSDrawObjects record per distinct bar time and minute index. It then feeds that bar's high, low
 * and close to a WellaNix.PermSto calculator. With no State, every valid bar is replayed from the
 * start; later calls handle only the last bar, updating the bar still forming or appending a new
 * one. A record's list position plus one is the bar number PermSto uses, so both lists grow
 * together. The outputs are read from the current bar's record.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using CQG.Operators;


#endregion

namespace GardaVex
{
    /// <summary>
    /// The eleven @ slots arrive in Calculate as i_inputs[0] to i_inputs[10]. FillInvalids = false
    /// leaves invalid bars as NaN, which Calculate tests for.
    /// </summary>
    [CQGOperator(@"WellaNixSto(@, @, @, @, @, @, @, @, @, @, @, Length, Multiplier, OverBought, OverSold) : [curve1, curve2, curve3, curve4]",
        FillInvalids = false)]

    public class WellaNixStoOperator : IOperator
    {

        /// <summary>
        /// Per-bar record keyed by Date together with MinuteIndex. Its four output fields stay 0
        /// until kperm reports a full window for that bar.
        /// </summary>
        public class KPSDrawObjects
        {
            public DateTime Date;

            // Bar number corresponding to the date
            public int BarNumber;

            public DateTime CQGBarDate;

            public double overBought;

            public double overSold;

            public double PermK;

            public double PermD;

            public int MinuteIndex;







            public KPSDrawObjects(DateTime date, int minuteIndex)
            {

                Date = date;

                MinuteIndex = minuteIndex;

            }
        }

        /// <summary>
        /// Calculation state passed back through io_state. A call that finds no State rebuilds
        /// everything from the first bar.
        /// </summary>
        private class State : IDeepCloneable
        {
            /// <summary>
            /// The copy refers to the same record list and the same PermSto instance as the
            /// original, so changes made through either are visible in both.
            /// </summary>
            public object DeepClone()
            {
                return
                    new State()
                    {
                        BarsDateIndex = BarsDateIndex,
                        mPermSto = mPermSto
                    };
            }


            public List<KPSDrawObjects> BarsDateIndex = new List<KPSDrawObjects>();

            public WellaNix.PermSto mPermSto;



        }

        /// <summary>
        /// Index into BarsDateIndex of the record the outputs are taken from. It is held on the
        /// operator rather than in State.
        /// </summary>
        private int barNum;

        private int prevBarNum;

        private int length;

        private int multiplier;

        private int overBought;

        private int overSold;

        private bool init;

        private static readonly DateTime _year1900 = new DateTime(1900, 1, 1);

        private DateTime startDate = new DateTime();

        private IBarsRebuilder _barsRebuilder;



        /// <summary>
        /// Each parameter must parse as an integer, or an exception naming it is thrown. The
        /// returned count is twice Multiplier times Length, for example 3 * 9 * 2 = 54.
        /// </summary>
        public int Initialize(IDictionary<string, string> i_params, IBarsRebuilder i_barsRebuilder)
        {
            bool res = false;
            res = Int32.TryParse(i_params["Length"], out length);

            if (!res)
                throw new Exception("Length cannot be parsed");

            res = Int32.TryParse(i_params["Multiplier"], out multiplier);

            if (!res)
                throw new Exception("Multiplier cannot be parsed");

            res = Int32.TryParse(i_params["OverBought"], out overBought);

            if (!res)
                throw new Exception("OverBought cannot be parsed");

            res = Int32.TryParse(i_params["OverSold"], out overSold);

            if (!res)
                throw new Exception("OverSold cannot be parsed");


            if (overBought > 100)
            {
                overBought = 100;
            }

            if (overSold < 0)
            {
                overSold = 0;
            }
            prevBarNum = -1;
            init = false;

            return (multiplier * length) * 2;
        }






        public void Calculate(IList<double>[] i_inputs, double[] io_outputs, ref IDeepCloneable io_state, IList<object> io_primitives)
        {
            IList<double> Open = i_inputs[0];
            IList<double> High = i_inputs[1];
            IList<double> Low = i_inputs[2];
            IList<double> Close = i_inputs[3];
            // When every price of the last bar is NaN, the bar is invalid and the call returns
            // without touching the outputs or the state. The same holds when the first bar is
            // invalid.
            if (double.IsNaN(Open.Last()) && double.IsNaN(High.Last()) && double.IsNaN(Low.Last()) && double.IsNaN(Close.Last()))
            {
                return;
            }
            if (double.IsNaN(Open.First()) && double.IsNaN(High.First()) && double.IsNaN(Low.First()) && double.IsNaN(Close.First()))
            {
                return;
            }



            IList<double> barMonth = i_inputs[4];
            IList<double> barDay = i_inputs[5];
            IList<double> barYear = i_inputs[6];
            IList<double> barHour = i_inputs[7];
            IList<double> barMinute = i_inputs[8];

            DateTime barDate = new DateTime((int)barYear.Last(),

                                            (int)barMonth.Last(),

                                            (int)barDay.Last(),

                                            (int)barHour.Last(),

                                            (int)barMinute.Last(), 0);



            State state = io_state as State;
            if (state == null)
            {
                // Initialize the state
                state = new State();
                state.BarsDateIndex = new List<KPSDrawObjects>();
                state.mPermSto = new WellaNix.PermSto(multiplier, length);


                // Replays the valid bars from the oldest. After the loop, PermSto holds one bar
                // per record and barNum points at the newest valid bar.
                for (int i = 0; i < Open.Count; i++)
                {
                    // An invalid bar (invalids are not filled) has NaN for every input and is no bar.
                    if (double.IsNaN(Open[i]) && double.IsNaN(High[i]) && double.IsNaN(Low[i]) && double.IsNaN(Close[i]))
                    {
                        continue;
                    }
                    barDate = new DateTime((int)barYear[i],

                                           (int)barMonth[i],

                                           (int)barDay[i],

                                           (int)barHour[i],

                                           (int)barMinute[i],
                                           0);

                    state.BarsDateIndex.Add(new KPSDrawObjects(barDate, (int)i_inputs[10][i]));
                    // Find returns the first record with this date and minute index. For a key not
                    // seen before, that is the record just added, at position Count - 1.
                    barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10][i]));
                    state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9][i]);



                    // PermSto numbers bars from 1. The first valid bar is index 0 here and number
                    // 1 there, which meets loadData's rule that the first bar must be number 1.
                    state.mPermSto.loadData((float)High[i], (float)Low[i], (float)Close[i], barNum + 1);


                    // kperm returns true only once the bar number exceeds Multiplier times Length
                    // (27 with defaults). Earlier records keep 0 in all four outputs.
                    if (state.mPermSto.kperm((float)High[i], (float)Low[i], (float)Close[i], barNum + 1))
                    {

                        state.BarsDateIndex[barNum].overBought = overBought;
                        state.BarsDateIndex[barNum].overSold = overSold;


                        state.BarsDateIndex[barNum].PermD = state.mPermSto.PermD;
                        state.BarsDateIndex[barNum].PermK = state.mPermSto.PermK;
                    }
                    prevBarNum = barNum;
                }

                io_state = state;
            }

            else
            {

                barDate = new DateTime((int)barYear.Last(),

                                               (int)barMonth.Last(),

                                               (int)barDay.Last(),

                                               (int)barHour.Last(),

                                               (int)barMinute.Last(), 0);

                // A further call on the bar still forming finds its existing record. Only a new
                // date or minute index appends one, and that record takes the next bar number.
                if (!state.BarsDateIndex.Exists(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10].Last()))
                {
                    state.BarsDateIndex.Add(new KPSDrawObjects(barDate, (int)i_inputs[10].Last()));
                }



                barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10].Last()));
                state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9].Last());

                // For a bar number PermSto already holds, loadData overwrites that bar's prices
                // and kperm recomputes it. Repeated calls on a forming bar therefore replace its
                // values rather than add to them.
                state.mPermSto.loadData((float)High.Last(), (float)Low.Last(), (float)Close.Last(), barNum + 1);
                if (state.mPermSto.kperm((float)High.Last(), (float)Low.Last(), (float)Close.Last(), barNum + 1))
                {
                    state.BarsDateIndex[barNum].overBought = overBought;
                    state.BarsDateIndex[barNum].overSold = overSold;
                    state.BarsDateIndex[barNum].PermD = state.mPermSto.PermD;
                    state.BarsDateIndex[barNum].PermK = state.mPermSto.PermK;
                }
            }

            // Output order must match curve1 to curve4 in the definition.
            io_outputs[0] = state.BarsDateIndex[barNum].overBought;
            io_outputs[1] = state.BarsDateIndex[barNum].overSold;
            io_outputs[2] = state.BarsDateIndex[barNum].PermD;
            io_outputs[3] = state.BarsDateIndex[barNum].PermK;

        }


    }


}
