using System;
using System.Collections.Generic;

namespace DATABAR
{
  /// <summary>
  /// One bar of the series, shared by DevStops and RevAmounts: the prices and bar number, plus the
  /// per-bar results each of them stores back.
  /// </summary>
  internal class DataBar
  {
    public float Open, High, Low, Close;
    public int BarNum, Date;
    public DateTime Date2;

    // DevStops' results.
    public float pO, Strd3, Satr3, Sdtr3;
    public bool oscl;

    // RevAmounts' results.
    public float trd3, atr3, dtr3;

    public DataBar(float open, float high, float low, float close, int barNum, int date)
    {
      Open = open; High = high; Low = low; Close = close;
      BarNum = barNum; Date = date;
    }

    public DataBar(float open, float high, float low, float close, int barNum, int date, DateTime date2)
      : this(open, high, low, close, barNum, date)
    {
      Date2 = date2;
    }

    public void KStop_SET(float pO, float strd3, float satr3, float sdtr3, bool oscl)
    {
      this.pO = pO; Strd3 = strd3; Satr3 = satr3; Sdtr3 = sdtr3; this.oscl = oscl;
    }

    public void KRev_SET(float trd3, float atr3, float dtr3)
    {
      this.trd3 = trd3; this.atr3 = atr3; this.dtr3 = dtr3;
    }

    /// <summary>
    /// Stores a bar by number as the engines' loadData do: the same number as the last bar updates
    /// its prices, a larger one appends, a smaller one is ignored.
    /// </summary>
    public static void loadData(List<DataBar> data, float open, float high, float low, float close, int barNum, int date, DateTime date2)
    {
      if (data.Count == 0 || data[data.Count - 1].BarNum < barNum)
      {
        data.Add(new DataBar(open, high, low, close, barNum, date, date2));
      }
      else if (data[data.Count - 1].BarNum == barNum)
      {
        var last = data[data.Count - 1];
        last.Open = open; last.High = high; last.Low = low; last.Close = close;
      }
    }
  }
}
