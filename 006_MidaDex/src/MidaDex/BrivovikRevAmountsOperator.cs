/*
 * Turns chart bars into four curves: a warning level and three deviation bands computed by a
 * RevAmounts engine. On the first call there is no state, so it replays every valid bar in the
 * input into a new engine. It records each bar's results in a list keyed by timestamp and TimeOf
 * index, then keeps that list as the state. Later calls handle only the last bar, either updating
 * its entry or appending a new one. The engine computes a bar only when its list position is past
 * the last computed one, so repeated updates to a bar keep that bar's first results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CQG.Operators;
using REVS;

namespace MidaDex
{
	/// <summary>
	/// Input order: 0-3 open, high, low, close; 4-8 month, day, year, hour, minute; 9 TimeOf; 10
	/// TimeOf index. With FillInvalids off, invalid bars arrive as NaN, so the code below checks
	/// for NaN.
	/// </summary>
	[CQGOperator("KRevAmounts(@, @, @, @, @, @, @, @, @, @, @, Dev1, Dev2, Dev3, NumBars) : [curve1, curve2, curve3, curve4]", FillInvalids = false)]
	public class BrivovikRevAmountsOperator : IOperator
	{
		/// <summary>
		/// DeepClone assigns the same references, so the clone and the original share one list and
		/// one engine.
		/// </summary>
		private class State : IDeepCloneable
		{
			public List<KRevDrawObjects> BarsDateIndex = new List<KRevDrawObjects>();
			public RevAmounts mRev;
			
			#region IDeepCloneable Members
			public Object DeepClone()
			{
				return new State() { BarsDateIndex = this.BarsDateIndex, mRev = this.mRev };
			}
			#endregion
		}
		
		/// <summary>
		/// One entry per bar, found by Date plus MinuteIndex; the four values stay NaN and set
		/// stays false until the engine returns true for that bar.
		/// </summary>
		public class KRevDrawObjects
		{
			public KRevDrawObjects(DateTime date, int minuteIndex)
			{
				Date = date;
				MinuteIndex = minuteIndex;
			}
			
			public DateTime Date;
			public int BarNumber;
			public DateTime CQGBarDate;
			public bool set = false;
			public int MinuteIndex = 0;
			
			public double Warn = Double.NaN;
			public double Rev1 = Double.NaN;
			public double Rev2 = Double.NaN;
			public double Rev3 = Double.NaN;
		}
		
		/// <summary>
		/// CQGBarDate is this base date plus the TimeOf value in minutes, so a value of 1440 gives
		/// 2 January 1900.
		/// </summary>
		private static DateTime _year1900 = new DateTime(1900, 1, 1);
		
		private double warn;
        private double dev1;
        private double dev2;
        private double dev3;
		
        private int numBars;
		
		private int barNum;
		/// <summary>
		/// List position of the last bar sent to krev; -1 means none yet.
		/// </summary>
		private int prevBarNum = 0;
		
		private bool init = false;
		
		private IBarsRebuilder _barsRebuilder;
		
        #region IOperator Members

		/// <summary>
		/// Parsing uses the current culture; a failed parse throws, and a missing key makes the
		/// dictionary indexer throw KeyNotFoundException.
		/// </summary>
		public int Initialize(IDictionary<string, string> i_params, IBarsRebuilder i_barsRebuilder)
		{
			bool parsed = false;
			
			// Because warn is 0, getVal returns atr3 + dtr3 * 0, so the Warn curve is atr3 alone.
			warn = 0;
		
			parsed = double.TryParse(i_params["Dev1"], out dev1);
			if (!(parsed)) { throw new Exception("Dev1 cannot be parsed"); }
			
			parsed = double.TryParse(i_params["Dev2"], out dev2);
			if (!(parsed)) { throw new Exception("Dev2 cannot be parsed"); }
			
			parsed = double.TryParse(i_params["Dev3"], out dev3);
			if (!(parsed)) { throw new Exception("Dev3 cannot be parsed"); }
			
            parsed = int.TryParse(i_params["NumBars"], out numBars);
			if (!(parsed)) { throw new Exception("NumBars cannot be parsed"); }

			init = false;
			prevBarNum = -1;
			
			_barsRebuilder = i_barsRebuilder;

			return numBars * 2;
		}

        public void Calculate(IList<double>[] i_inputs, double[] io_outputs, ref IDeepCloneable io_state, IList<object> io_primitives)
		{

			IList<double> open = i_inputs[0];
			IList<double> high = i_inputs[1];
			IList<double> low = i_inputs[2];
			IList<double> close = i_inputs[3];
			
			// Returns and leaves the outputs untouched when the first or the last bar of the input
			// is all NaN.
			if (Double.IsNaN(open[0]) && Double.IsNaN(high[0]) && Double.IsNaN(low[0]) && Double.IsNaN(close[0])) {
				return;
			}
			
			if (Double.IsNaN(open.Last()) && Double.IsNaN(high.Last()) && Double.IsNaN(low.Last()) && Double.IsNaN(close.Last())) {
				return;
			}
			
			IList<double> month = i_inputs[4];
			IList<double> day = i_inputs[5];
			IList<double> year = i_inputs[6];
			IList<double> hour = i_inputs[7];
			IList<double> minute = i_inputs[8];

			// Seconds are always 0, so bars within the same minute are told apart only by the
			// index in input 10.
			DateTime barDate = new DateTime((int)year.Last(),(int)month.Last(),(int)day.Last(),(int)hour.Last(),(int)minute.Last(),0);
			
			State state = io_state as State;
			if (state == null)
			{
				state = new State();
				state.BarsDateIndex = new List<KRevDrawObjects>();
				// The engine is built with the intraday flag false.
				state.mRev = new RevAmounts(numBars, false);
				prevBarNum = -1;
				
				// Calculate prev history
				for (int j = 0; j < open.Count(); j++)
				{
					// An invalid bar (invalids are not filled) has NaN for every input and is no bar.
					if (Double.IsNaN(open[j]) && Double.IsNaN(high[j]) && Double.IsNaN(low[j]) && Double.IsNaN(close[j])) {
						continue;
					}
					barDate = new DateTime((int)year[j],(int)month[j],(int)day[j],(int)hour[j],(int)minute[j],0);
					state.BarsDateIndex.Add(new KRevDrawObjects(barDate, (int)i_inputs[10][j]));
					// Find returns the first entry with this date and index, so if the history
					// repeats a key, barNum points at the earlier entry even though a new one was
					// just appended.
					barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10][j]));
					state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9][j]);
					// The list position plus one is passed as both bar number and date, because
					// loadData accepts its first bar only as number 1.
					state.mRev.loadData((float) open[j], (float)high[j], (float)low[j], (float)close[j], barNum+1, barNum+1);

					// krev returns true only past NumBars and 5 bars; with NumBars 30, the first
					// entry marked set is list position 30 (bar number 31).
					if (state.mRev.krev(barNum+1)) {
						state.BarsDateIndex[barNum].Warn = state.mRev.getVal((float)warn, barNum+1);
						state.BarsDateIndex[barNum].Rev1 = state.mRev.getVal((float)dev1, barNum+1);
						state.BarsDateIndex[barNum].Rev2 = state.mRev.getVal((float)dev2, barNum+1);
						state.BarsDateIndex[barNum].Rev3 = state.mRev.getVal((float)dev3, barNum+1);
						state.BarsDateIndex[barNum].set = true;
					}

					prevBarNum = barNum;
				}
				
				io_state = state;
			}
			else
			{
				barDate = new DateTime((int)year.Last(),(int)month.Last(),(int)day.Last(),(int)hour.Last(),(int)minute.Last(),0);
				
				// A repeat call for the same bar (a live update) reuses its entry; a new timestamp or index
				// appends one.
				if (! (state.BarsDateIndex.Exists(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10].Last())))
				{
					state.BarsDateIndex.Add(new KRevDrawObjects(barDate, (int)i_inputs[10].Last()));
				}
				
				barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10].Last()));
				state.mRev.loadData((float)open.Last(), (float)high.Last(), (float)low.Last(), (float)close.Last(), barNum+1, barNum+1);
				state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9].Last());
				
				// Only a new entry passes this test. A live update of the same bar still refreshes
				// the engine's prices above, but its stored results are not recomputed.
				if (barNum > prevBarNum) {
					if (state.mRev.krev(barNum+1)) {
						state.BarsDateIndex[barNum].Warn = state.mRev.getVal((float)warn, barNum+1);
						state.BarsDateIndex[barNum].Rev1 = state.mRev.getVal((float)dev1, barNum+1);
						state.BarsDateIndex[barNum].Rev2 = state.mRev.getVal((float)dev2, barNum+1);
						state.BarsDateIndex[barNum].Rev3 = state.mRev.getVal((float)dev3, barNum+1);
						state.BarsDateIndex[barNum].set = true;
					}
					
					prevBarNum = barNum;
				}
			}
			
			// An entry that was never set leaves io_outputs as it was passed in.
			if (state.BarsDateIndex[barNum].set)
			{
				io_outputs[0] = state.BarsDateIndex[barNum].Warn;
				io_outputs[1] = state.BarsDateIndex[barNum].Rev1;
				io_outputs[2] = state.BarsDateIndex[barNum].Rev2;
				io_outputs[3] = state.BarsDateIndex[barNum].Rev3;
			}
			
			prevBarNum = barNum;
		}

        #endregion
	}
}
