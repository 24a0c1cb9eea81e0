/*
 * Computes the ValnoLix histogram bar by bar and draws its peaks and divergences. Initialize
 * parses the settings into fields. Calculate keeps a State that holds a KCD calculator and a list
 * of per-bar records keyed by minute timestamp. On the first call the state is null, and every
 * valid bar of history is fed to the calculator to fill in histogram values. Later calls handle
 * only the newest bar: they feed it, add chart primitives for any histogram peak, peak-out, K mark
 * or divergence the calculator reports, and write five outputs.
 */
namespace MidaRo
{
	using CQG.Operators;
	using CQG.Operators.Primitives;
	using ValnoLix;
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;

	[CQGOperator("ValnoLix(@, @, @, @, @, @, @, @, @, @, BridgeFilter, ShortCycle, LongCycle, NumBars, PeakFilter, PeakFixed, PeakStdDev, ShowAllDivs, SlopeFilter, Tolerance, DrawPrimatives) : [curve1, curve2, curve3, curve4, curve5]", FillInvalids = false)]
	public class ValnoLixOperator : IOperator
	{
		private static DateTime _year1900 = new DateTime( 1900, 1, 1 );
		/// <summary>
		/// barNum is the list index of the bar handled last; prevBarNum is the index of the last
		/// live bar fed to the calculator, so an update to an earlier bar is not fed again.
		/// </summary>
		int barNum = 0;
		int prevBarNum = 0;
		private int bridgeFilter;
		private int shortCycle;
		private int longCycle;
		private int numBars;
		private int tolerance;

		private float lineOfSight = 1.0f;
		private Double peakFilter;
		private Double peakFixed;
		private Double peakStdDev;

		private int percent = 90;
		private Double slopeFilter;
		private int pivotSize = 1;
		private int bridgePivot = 2;
		private int sensitivity = 50;

		private Boolean showAllDivs;
		private Boolean drawPrimitives;

		private bool peakPivotInsides = false;
		private Boolean considerInsides = true;
		private Boolean useOutsideRule = true;
		int bridgePeaks;
		Boolean UseBridgeRules = true;

		double MinMomStdDev;

		private IBarsRebuilder _barsRebuilder;

		/// <summary>
		/// Each setting is read by key, so a missing key throws from the dictionary, and text that
		/// fails to parse throws an Exception naming the setting; Double.TryParse follows the
		/// current culture's decimal separator.
		/// </summary>
		public int Initialize(IDictionary<string, string> i_params, IBarsRebuilder i_barsRebuilder)
		{
			bool parsed = false;

			parsed = Int32.TryParse(i_params["BridgeFilter"], out bridgeFilter);
			if (!parsed) throw new Exception("BridgeFilter cannot be parsed");

			parsed = Int32.TryParse(i_params["ShortCycle"], out shortCycle);
			if (!parsed) throw new Exception("ShortCycle cannot be parsed");

			parsed = Int32.TryParse(i_params["LongCycle"], out longCycle);
			if (!parsed) throw new Exception("LongCycle cannot be parsed");

			parsed = Int32.TryParse(i_params["NumBars"], out numBars);
			if (!parsed) throw new Exception("NumBars cannot be parsed");

			parsed = Double.TryParse(i_params["PeakFilter"], out peakFilter);
			if (!parsed) throw new Exception("PeakFilter cannot be parsed");

			parsed = Double.TryParse(i_params["PeakFixed"], out peakFixed);
			if (!parsed) throw new Exception("PeakFixed cannot be parsed");

			parsed = Double.TryParse(i_params["PeakStdDev"], out peakStdDev);
			if (!parsed) throw new Exception("PeakStdDev cannot be parsed");



			// Checks arrive as integer text: 1 turns the option on, any other integer turns it
			// off, and text such as "true" fails to parse and throws.
			int showIndex = 0;
			parsed = Int32.TryParse(i_params["ShowAllDivs"], out showIndex);
			if (!parsed) throw new Exception("ShowAllDivs cannot be parsed");
			showAllDivs = showIndex == 1;

			parsed = Double.TryParse(i_params["SlopeFilter"], out slopeFilter);
			if (!parsed) throw new Exception("SlopeFilter cannot be parsed");

			parsed = Int32.TryParse(i_params["Tolerance"], out tolerance);
			if (!parsed) throw new Exception("Tolerance cannot be parsed");

			showIndex = 0;
			parsed = Int32.TryParse(i_params["DrawPrimatives"], out showIndex);
			if (!parsed) throw new Exception("Draw Primatives cannot be parsed");
			drawPrimitives = showIndex == 1;

			barNum = 0;
			prevBarNum = 0;

			_barsRebuilder = i_barsRebuilder;

			prevBarNum = 0;

			// Returns the larger of 68 and LongCycle, so the default 65 gives 68 while 100 gives
			// 100.
			return Math.Max(68, longCycle);
		}
		/// <summary>
		/// Inputs 0 to 3 are open, high, low and close, inputs 4 to 8 are each bar's month, day,
		/// year, hour and minute, and input 9 is a minute count; once state exists, only the last
		/// element of each input is used.
		/// </summary>
		public void Calculate(IList<double>[] i_inputs, double[] io_outputs, ref IDeepCloneable io_state, IList<object> io_primitives)
		{
			IList<double>	open			= i_inputs[0];
			IList<double>	high			= i_inputs[1];
			IList<double>	low				= i_inputs[2];
			IList<double>	close			= i_inputs[3];


			// An all-NaN bar in the first or last position ends the call before any state or
			// output is touched, so io_outputs keep whatever the caller put there.
			if (Double.IsNaN(open[0]) && Double.IsNaN(high[0]) && Double.IsNaN(low[0]) && Double.IsNaN(close[0]))
				return;

			if (Double.IsNaN(open.Last()) && Double.IsNaN(high.Last()) && Double.IsNaN(low.Last()) && Double.IsNaN(close.Last()))
				return;

			IList<double> month	= i_inputs[4];
			IList<double>	day				= i_inputs[5];
			IList<double>	year			= i_inputs[6];
			IList<double>	hour			= i_inputs[7];
			IList<double>	min				= i_inputs[8];

			// The date is cut to the minute with seconds set to zero, so two bars in the same
			// minute share one record.
			DateTime barDate = new DateTime((Int32)year.Last(), (Int32)month.Last(), (Int32)day.Last(), (Int32)hour.Last(), (Int32)min.Last(), 0);

			State state = io_state as State;
			double divergenceSignal = 0;
			double histoPeakSignal = 0;
			double histoPeakValue = 0;
			double peakOut = 0;

			// First call: replay the whole history to build the records and histogram values; this
			// pass adds no primitives and raises no signals.
			if (state == null)
			{
				state = new State();

				state.BarsDateIndex = new List<KCDDrawObjects>();
				state.mKCD =
				  new KCD(
					pivotSize,
					considerInsides,
					bridgePeaks,
					bridgePivot,
					shortCycle,
					longCycle,
					tolerance,
					numBars,
					(float)slopeFilter,
					sensitivity,
					lineOfSight * 100,
					(float)peakStdDev,
					(float)peakFixed,
					bridgeFilter,
					MinMomStdDev,
					peakFilter,
					useOutsideRule,
					bridgeFilter,
					UseBridgeRules
				  );

				prevBarNum = 0;

				for (Int32 i = 0; i < open.Count; i++)
				{
					// An invalid bar (invalids are not filled) has NaN for every input and is no bar.
					if (Double.IsNaN(open[i]) && Double.IsNaN(high[i]) && Double.IsNaN(low[i]) && Double.IsNaN(close[i]))
						continue;

					barDate = new DateTime((Int32)year[i], (Int32)month[i], (Int32)day[i], (Int32)hour[i], (Int32)min[i], 0);

					// Finding or appending by date scans the list each time; a date seen before
					// reuses its record and overwrites its prices.
					if (!state.BarsDateIndex.Exists(x => x.Date == barDate))
						state.BarsDateIndex.Add(new KCDDrawObjects(barDate));
					barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate));

					state.BarsDateIndex[barNum].Open = open[i];
					state.BarsDateIndex[barNum].High = high[i];
					state.BarsDateIndex[barNum].Low = low[i];
					state.BarsDateIndex[barNum].Close = close[i];
					state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9][i]);


					state.mKCD.loadData((float)state.BarsDateIndex[barNum].Open,
										 (float)state.BarsDateIndex[barNum].High,
										 (float)state.BarsDateIndex[barNum].Low,
										 (float)state.BarsDateIndex[barNum].Close
										 , barNum + 1, barNum + 1, state.BarsDateIndex[barNum].Date);

					// The histogram is first requested at index 3, the fourth bar, so a new record
					// for an earlier bar keeps KXKCD at 0.
					if (barNum - 3 > -1)
					{
						if (state.mKCD.kcd(barNum + 1))
						{
							state.BarsDateIndex[barNum].KXKCD = state.mKCD.kxkcdval;
						}

					}
				}
				io_state = state;

			}
			else
			{

				barDate = new DateTime((Int32)year.Last(), (Int32)month.Last(), (Int32)day.Last(), (Int32)hour.Last(), (Int32)min.Last(), 0);
				if (!state.BarsDateIndex.Exists(x => x.Date == barDate))
				{
					state.BarsDateIndex.Add(new KCDDrawObjects(barDate));
				}

				barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate));

				state.BarsDateIndex[barNum].Open = open.Last();
				state.BarsDateIndex[barNum].High = high.Last();
				state.BarsDateIndex[barNum].Low = low.Last();
				state.BarsDateIndex[barNum].Close = close.Last();
				state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9].Last());

				// The same bar again or a newer one is fed to the calculator; an update to an
				// earlier bar only changes its stored prices. After the history pass prevBarNum is
				// 0, so the first live bar always passes this test.
				if (barNum >= prevBarNum)
				{
					state.mKCD.loadData((float)state.BarsDateIndex[barNum].Open,
													(float)state.BarsDateIndex[barNum].High,
													(float)state.BarsDateIndex[barNum].Low,
													(float)state.BarsDateIndex[barNum].Close
													, barNum + 1, barNum + 1, state.BarsDateIndex[barNum].Date);

					if (barNum - 3 > 1)
					{
						if (state.mKCD.kcd(barNum + 1))
						{
							state.BarsDateIndex[barNum].KXKCD = state.mKCD.kxkcdval;

							/*histogram peak*/
							if (state.mKCD.HPeak == true)
							{
								// Offset -1 places the triangle one bar back, at the previous
								// bar's histogram value.
								ChartPosition hPos = new ChartPosition(new ChartTime(-1), state.BarsDateIndex[barNum - 1].KXKCD);
								SymbolPrimitive hPeak = new SymbolPrimitive(SymbolType.DownTriangle, hPos);
								hPeak.Color = Color.Red;
								hPeak.Tooltip = "KCD HistoPeak " + state.BarsDateIndex[barNum - 1].KXKCD;
								histoPeakValue = state.BarsDateIndex[barNum - 1].KXKCD;
								io_primitives.Add(hPeak);

							}

							/* Peak Out -- Line instead of Triangle */
							if (state.mKCD.PeakOut == true)
							{
								ChartPosition hlinepos1 = new ChartPosition(new ChartTime(0), 0);
								ChartPosition hlinepos2 = new ChartPosition(new ChartTime(0), state.BarsDateIndex[barNum].KXKCD);

								LinePrimitive Pline = new LinePrimitive();
								Pline.Point1 = hlinepos1;
								Pline.Point2 = hlinepos2;
								Pline.EndsInPoint1 = true;
								Pline.EndsInPoint2 = true;


								Pline.Pen = new PrimitivePen(Color.Magenta, 0, 1.0);
								Pline.Tooltip = "KCD PeakOut " + state.BarsDateIndex[barNum].KXKCD;
								peakOut = state.BarsDateIndex[barNum].KXKCD;
								io_primitives.Add(Pline);
							}
							#region|--KCD--|
							// A KcdMP of -1 means no K mark; otherwise it is the number of bars
							// back where the mark sits, and it serves as both the list offset and
							// the chart offset.
							if (state.mKCD.KcdMP != -1.0)
							{
								double KXKCDValue = (state.BarsDateIndex[barNum - state.mKCD.KcdMP].KXKCD);
								Int32 i = state.mKCD.KcdMP;
								if (KXKCDValue < 0)
								{
									// The label is drawn 40% further from zero than a negative
									// value, so -5 gives -7; the positive case below uses 20%, so
									// 5 gives 6.
									ChartPosition hPos = new ChartPosition(new ChartTime(-i), KXKCDValue + (KXKCDValue * 0.4));
									TextPrimitive htf = new TextPrimitive("K", hPos);
									// The signal is 2 with a red label when the current bar closed
									// at or above its open, otherwise 1 in gray; the positive case
									// below gives -2 or -1 with the test reversed.
									if (((state.BarsDateIndex[barNum].Open <= state.BarsDateIndex[barNum].Close)))
									{
										htf.TextColor = Color.Red;
										histoPeakSignal = 2;
									}
									else
									{
										htf.TextColor = Color.Gray;
										histoPeakSignal = 1;
									}
									htf.SizeFactorMultiplier = 1.5;
									io_primitives.Add(htf);
								}
								if (KXKCDValue > 0)
								{
									ChartPosition hPos = new ChartPosition(new ChartTime(-i), KXKCDValue + (KXKCDValue * 0.2));
									TextPrimitive htf = new TextPrimitive("K", hPos);

									if (((state.BarsDateIndex[barNum].Open >= state.BarsDateIndex[barNum].Close)))
									{
										htf.TextColor = Color.Red;
										histoPeakSignal = -2;
									}
									else
									{
										htf.TextColor = Color.Gray;
										histoPeakSignal = -1;
									}
									htf.SizeFactorMultiplier = 1.5;
									io_primitives.Add(htf);
								}
							}
							#endregion|--KCD--|

							// Nothing is drawn while the calculator reports bridging. If both
							// flags are set, both lines are drawn and the PosD signal, written
							// second, is the one kept.
							if ((state.mKCD.NegD || state.mKCD.PosD))
							{
								if (state.mKCD.NegD == true && !state.mKCD.IsBridging)
								{
									// The calculator reports one-based bar numbers, so subtracting
									// 1 gives list positions; for example, barNum 40 with
									// DivergeHStart 31 gives index 30 and a chart offset of -10
									// bars.
									int startDiv = state.mKCD.DivergeHStart - 1;
									int endDiv = state.mKCD.DivergeHEnd - 1;
									ChartPosition divStartPos = new ChartPosition(new ChartTime(-(barNum - startDiv)), state.BarsDateIndex[startDiv].KXKCD);
									ChartPosition divEndPos = new ChartPosition(new ChartTime(-(barNum - endDiv)), state.BarsDateIndex[endDiv].KXKCD);
									LinePrimitive divLine = new LinePrimitive();
									divLine.Point1 = divStartPos;
									divLine.Point2 = divEndPos;
									// The signal is 2 with pen style 0 when the current bar closed
									// at or above its open, otherwise 1 with pen style 1.
									bool ocCondition = (state.BarsDateIndex[barNum].Open <= state.BarsDateIndex[barNum].Close);
									divLine.EndsInPoint1 = true;
									divLine.EndsInPoint2 = true;
									if ((ocCondition))
									{
										divLine.Pen = new PrimitivePen(Color.Red, 0, 1.0);
										divergenceSignal = 2;
									}
									else
									{
										divLine.Pen = new PrimitivePen(Color.Red, 1, 1.0);
										divergenceSignal = 1;
									}

									io_primitives.Add(divLine);
								}

								if (state.mKCD.PosD == true && !state.mKCD.IsBridging)
								{
									int startDiv = state.mKCD.DivergeHStart - 1;
									int endDiv = state.mKCD.DivergeHEnd - 1;
									ChartPosition divStartPos = new ChartPosition(new ChartTime(-(barNum - startDiv)), state.BarsDateIndex[startDiv].KXKCD);
									ChartPosition divEndPos = new ChartPosition(new ChartTime(-(barNum - endDiv)), state.BarsDateIndex[endDiv].KXKCD);
									LinePrimitive divLine = new LinePrimitive();
									divLine.Point1 = divStartPos;
									divLine.Point2 = divEndPos;
									// Mirror of the negative case: a close at or below the open
									// gives -2, otherwise -1.
									var ocCondition = (state.BarsDateIndex[barNum].Open >= state.BarsDateIndex[barNum].Close);
									divLine.EndsInPoint1 = true;
									divLine.EndsInPoint2 = true;
									if ((ocCondition))
									{
										divLine.Pen = new PrimitivePen(Color.Red, 0, 1.0);
										divergenceSignal = -2;
									}
									else
									{
										divLine.Pen = new PrimitivePen(Color.Red, 1, 1.0);
										divergenceSignal = -1;
									}

									io_primitives.Add(divLine);
								}
							}
						}
					}
					prevBarNum = barNum;
				}
			}

			// With DrawPrimatives off, the whole primitive list is cleared, but the outputs are
			// still written.
			if (drawPrimitives == false)
				io_primitives.Clear();
			
			// Signals and peak values stay 0 unless an event fired on this call; output 0 is the
			// stored histogram value of the bar handled last, which after the history pass is the
			// last valid bar.
			io_outputs[0] = state.BarsDateIndex[barNum].KXKCD;			// Primary KCD Value
			io_outputs[1] = divergenceSignal;									//  S1
			io_outputs[2] = histoPeakSignal;									//  S2
			io_outputs[3] = histoPeakValue;								//  S3 - HistoPeak value			
			io_outputs[4] = peakOut;                                    //  S4 - HistoPeakOut value
		}

		/// <summary>
		/// Per-bar record in the state list; in this file only Date, KXKCD, the four prices and
		/// CQGBarDate are ever written.
		/// </summary>
		private class KCDDrawObjects
		{
			public DateTime Date;
			public double KXKCD;
			public int BarNumber;
			public bool HistoPeak;
			public double HistoPeakValue;
			public bool HistoPeakOut;
			public double HistoPeakOutValue;
			public bool PosKCDPeak;
			public bool NegKCDPeak;
			public bool PosDivergence;
			public bool NegDivergence;
			public int divStart;
			public int divEnd;
			public bool DivergenceDeleted;
			public bool IsValid;
			public DateTime CQGBarDate;
			public double Open;
			public double High;
			public double Low;
			public double Close;

			public KCDDrawObjects(DateTime date)
			{
				Date = date;
			}
		}

		/// <summary>
		/// Carried between calls through io_state; a null state is what starts the history replay.
		/// </summary>
		private class State : IDeepCloneable
		{
			public KCD mKCD;
			public List<KCDDrawObjects> BarsDateIndex = new List<KCDDrawObjects>();

			public object DeepClone()
			{
				return new State() { BarsDateIndex = BarsDateIndex, mKCD = mKCD };
			}
		}
	}
}
