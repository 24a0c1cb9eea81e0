/*
 * Runs the stop calculation bar by bar inside the host. Initialize parses the six study
 * parameters, and Calculate receives the input series and keeps a State object between calls. On
 * the first call, when there is no state yet, every valid bar in the series is fed to a new
 * DevStops engine in order; on later calls only the last bar is added or updated. Each bar is kept
 * as a KDSDrawObjects record keyed by date and minute index, and its list position plus one is the
 * bar number DevStops works with.
 */
using CQG.Operators;
using STOPS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevStops_CQG
{
  /*! \class DevStopsOperator
   * \brief Note even though we are loading data in bunch please pass value one by one.
   * Do not pass chunk of data. Name Convention: DevStops(@, @, @, @, @, @, @, @, @, @, @, fMA, sMA, Dev1, Dev2, Dev3, NumBars) : [curve1, curve2, curve3, curve4]
   * @ = OHLC
   * @ = Month, Day, Year, Hour, Minute.
   * @ = Date-Time in Time Span Format.
   * @ = Index of the Date-Time.
   * fMA = Fast Moving Average
   * sMA = Slow Moving Average
   * Dev1, Dev2, Dev3 (top to bottom)
   * NumBars = Number of Bars.
   */
  [CQGOperator(
    "DevStops(@, @, @, @, @, @, @, @, @, @, @, FMA, SMA, Dev1, Dev2, Dev3, NumBars) : [curve1, curve2, curve3, curve4]",
    FillInvalids = false)]
  public class DevStopsOperator : IOperator
  {
    /// <summary>
    /// Per-bar record. The four stop values start as NaN, so a bar whose stops were never computed
    /// outputs NaN.
    /// </summary>
    public class KDSDrawObjects
    {
      public DateTime Date;
      public double Open = double.NaN, High = double.NaN, Low = double.NaN, Close = double.NaN, Warn = double.NaN, Dev1 = double.NaN, Dev2 = double.NaN, Dev3 = double.NaN;
      public int BarNumber;
      public DateTime CQGBarDate;
      public bool set;
      public int MinuteIndex;

      public KDSDrawObjects(DateTime date, int minuteIndex)
      {
        Date = date;
        MinuteIndex = minuteIndex;
      }

    }


    private static DateTime _year1900 = new DateTime(1900, 1, 1);

    /// <summary>
    /// Everything that must survive between Calculate calls; the host hands it back through
    /// io_state.
    /// </summary>
    private class State : IDeepCloneable
    {
      public List<KDSDrawObjects> BarsDateIndex = new List<KDSDrawObjects>();
      public DevStops mDevStops;

      public object DeepClone()
      {
        return new State
        {
          BarsDateIndex = BarsDateIndex,
          mDevStops = mDevStops
        };
      }

    }


    /// <summary>
    /// Multiplier for the warning stop. Initialize fixes it at 0, so that stop lies at the base
    /// distance with no deviation added.
    /// </summary>
    private double warn;
    private double dev1;
    private double dev2;
    private double dev3;
    private int periodFMA;
    private int periodSMA;
    private int numBars;
    private int barNum;
    private bool init;
    private int prevBarNum;

    private float prevWarn;
    private float prevDev1;
    private float prevDev2;
    private float prevDev3;
    private IBarsRebuilder _barsRebuilder;

    /// <summary>
    /// Each parameter is read by its study name and parsed with the current culture. A missing key
    /// or text that does not parse throws, so the operator never runs on default values.
    /// </summary>
    public int Initialize(IDictionary<string, string> i_params, IBarsRebuilder i_barsRebuilder)
    {
      bool success = false;

      success = Int32.TryParse(i_params["FMA"], out periodFMA);
      if (success == false)
      {
        throw new Exception("FMA Period cannot be parsed");
      }
      success = Int32.TryParse(i_params["SMA"], out periodSMA);
      if (success == false)
      {
        throw new Exception("SMA Period cannot be parsed");
      }

      warn = 0d;

      success = Double.TryParse(i_params["Dev1"], out dev1);
      if (success == false)
      {
        throw new Exception("Dev1 cannot be parsed");
      }

      success = Double.TryParse(i_params["Dev2"], out dev2);
      if (success == false)
      {
        throw new Exception("Dev2 cannot be parsed");
      }

      success = Double.TryParse(i_params["Dev3"], out dev3);
      if (success == false)
      {
        throw new Exception("Dev3 cannot be parsed");
      }

      success = Int32.TryParse(i_params["NumBars"], out numBars);
      if (success == false)
      {
        throw new Exception("NumBars cannot be parsed");
      }

      barNum = 0;
      prevBarNum = 0;
      _barsRebuilder = i_barsRebuilder;
      init = false;            
      // The return value is twice NumBars, so 60 with the default of 30.
      return numBars * 2;
    }

    /// <summary>
    /// Both exits leave io_outputs untouched. They fire when the first or the last element has NaN
    /// for all four prices.
    /// </summary>
    public void Calculate(IList<double>[] i_inputs, double[] io_outputs, ref IDeepCloneable io_state, IList<object> io_primitives)
    {
      if (double.IsNaN(i_inputs[0].First()) && double.IsNaN(i_inputs[1].First()) && double.IsNaN(i_inputs[2].First()) && double.IsNaN(i_inputs[3].First()))
      {
        return;
      }
      else if (double.IsNaN(i_inputs[0].Last())
        && double.IsNaN(i_inputs[1].Last())
        && double.IsNaN(i_inputs[2].Last())
        && double.IsNaN(i_inputs[3].Last()))
      {
        return;
      }
      IList<double> open = i_inputs[0];
      IList<double> high = i_inputs[1];
      IList<double> low = i_inputs[2];
      IList<double> close = i_inputs[3];
      var mm = i_inputs[4];
      var dd = i_inputs[5];
      var yyyy = i_inputs[6];
      var hh = i_inputs[7];
      var min = i_inputs[8];
      // This uses the last elements. On the first call it is overwritten for each bar, and on
      // later calls it is replaced by the TimeOf date.
      DateTime barDate = new DateTime((int)yyyy.Last(), (int)mm.Last(), (int)dd.Last(), (int)hh.Last(), (int)min.Last(), 0);
      // Get the state for all instruments and intervals.
      State state = (State)io_state;

      // First call: replay the whole series. kstop runs for every bar, but the records' Warn and
      // Dev fields are not filled here, so this call outputs the NaN defaults.
      if (state == null)
      {
        state = new State();
        state.mDevStops = new DevStops(numBars, periodSMA, periodFMA, false);
        for (int i = 0; i < open.Count; i++)
        {
          // An invalid bar (invalids are not filled) has NaN for every input and is no bar.
          if (double.IsNaN(open[i]) && double.IsNaN(high[i]) && double.IsNaN(low[i]) && double.IsNaN(close[i]))
          {
            continue;
          }
          barDate = new DateTime((int)yyyy[i], (int)mm[i], (int)dd[i], (int)hh[i], (int)min[i], 0);
          state.BarsDateIndex.Add(new KDSDrawObjects(barDate, (int)i_inputs[10][i]));
          // Find returns the first record with this date and minute index, so a repeated pair
          // reuses and overwrites the earlier record.
          barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10][i]));
          state.BarsDateIndex[barNum].Open = open[i];
          state.BarsDateIndex[barNum].High = high[i];
          state.BarsDateIndex[barNum].Low = low[i];
          state.BarsDateIndex[barNum].Close = close[i];
          state.BarsDateIndex[barNum].CQGBarDate = _year1900 + TimeSpan.FromMinutes(i_inputs[9][i]);

          // The 1-based position in BarsDateIndex is passed as both the bar number and the date
          // argument. Appending in order keeps it in step with the engine's own list.
          state.mDevStops.loadData(
            (float)state.BarsDateIndex[barNum].Open,
            (float)state.BarsDateIndex[barNum].High,
            (float)state.BarsDateIndex[barNum].Low,
            (float)state.BarsDateIndex[barNum].Close,
             barNum + 1,
              barNum + 1,
              state.BarsDateIndex[barNum].Date);


          // This must follow loadData for the same bar number, because kstop reads that bar from
          // the engine's list.
          state.mDevStops.kstop(barNum + 1);

        }

        io_state = state;
      }
      else
      {

        // Later calls key the bar by the TimeOf value (minutes since 1900-01-01) rather than
        // the month/day/year fields used on the first call.
        DateTime barStart = _year1900 + TimeSpan.FromMinutes(i_inputs[9].Last());

        barDate = barStart;

        // A TimeOf and minute-index pair not seen before is appended as a new bar. An existing
        // pair updates that record in place and reruns the engine on it.
        if (!state.BarsDateIndex.Exists(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10].Last()))
        {
          state.BarsDateIndex.Add(new KDSDrawObjects(barDate, (int)i_inputs[10].Last()));
        }
        barNum = state.BarsDateIndex.IndexOf(state.BarsDateIndex.Find(x => x.Date == barDate && x.MinuteIndex == (int)i_inputs[10].Last()));

        state.BarsDateIndex[barNum].Open = open.Last();
        state.BarsDateIndex[barNum].High = high.Last();
        state.BarsDateIndex[barNum].Low = low.Last();
        state.BarsDateIndex[barNum].Close = close.Last();

        state.mDevStops.loadData(
          (float)state.BarsDateIndex[barNum].Open,
          (float)state.BarsDateIndex[barNum].High,
          (float)state.BarsDateIndex[barNum].Low,
          (float)state.BarsDateIndex[barNum].Close,
           barNum + 1,
            barNum + 1,
            state.BarsDateIndex[barNum].Date);


        state.mDevStops.kstop(barNum + 1);
 
        // All four values share the bar's reference price and base distance. They differ only in
        // the multiplier: 0 for the warning stop, then Dev1, Dev2 and Dev3.
        state.BarsDateIndex[barNum].Warn = state.mDevStops.getVal((float)warn, barNum + 1);
        state.BarsDateIndex[barNum].Dev1 = state.mDevStops.getVal((float)dev1, barNum + 1);
        state.BarsDateIndex[barNum].Dev2 = state.mDevStops.getVal((float)dev2, barNum + 1);
        state.BarsDateIndex[barNum].Dev3 = state.mDevStops.getVal((float)dev3, barNum + 1);

      }

      // barNum was set by this call's lookup, so the outputs come from the bar just processed.
      io_outputs[0] = state.BarsDateIndex[barNum].Warn;
      io_outputs[1] = state.BarsDateIndex[barNum].Dev1;
      io_outputs[2] = state.BarsDateIndex[barNum].Dev2;
      io_outputs[3] = state.BarsDateIndex[barNum].Dev3;
    }
  } // end of DevStopsOperator

} // end of namespace
