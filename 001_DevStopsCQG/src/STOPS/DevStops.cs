/*
 * Keeps a list of DataBar records and computes a trend-following stop bar by bar. A fast and a
 * slow moving average of closes set the direction. A reference price follows highs in an up trend
 * and lows in a down trend. A high-low range, with its mean and standard deviation over NumBars
 * bars, is stored with each bar. Callers load a bar with loadData, then call kstop with the same
 * 1-based bar number, and getVal turns the stored values into a stop price. kstop carries the
 * previous bar's low and high in fields, so bars must be processed in order.
 */
using DATABAR;
using System;
using System.Collections.Generic;

namespace STOPS
{
  class DevStops
  {
    public List<DataBar> data = new List<DataBar>();
    /// <summary>
    /// Caps a bar's range at 1.75 times the previous bar's stored Satr3.
    /// </summary>
    private float GapDistanceMultiplier = 1.75f;
    /// <summary>
    /// prevLow and prevHigh feed the range. They are staged in tempprevLow and tempprevHigh only
    /// when a higher bar number arrives, so repeated calls for the same bar keep the same values.
    /// </summary>
    private float prevLow, prevHigh, prevPO, tempprevLow, tempprevHigh, tempprevPO;
    private int prevDate, tempprevDate, numBars, sBars, fBars, prevBarNum;
    private bool intraday, prevOscl, tempprevOscl, d3NB;

    public bool suffData;

    public DevStops(int num, int bSMA, int bFMA, bool intra)
    {
      numBars = num; sBars = bSMA; fBars = bFMA; intraday = intra;
      prevLow = 0; prevHigh = 0; prevPO = 0;
      tempprevLow = 0; tempprevHigh = 0; tempprevPO = 0;
      d3NB = false;
      prevBarNum = 0;
      data = new List<DataBar>();
    }
    ~DevStops()
    {
      data = new List<DataBar>();
    }

    /// <summary>
    /// Takes a 1-based bar number, and the first call must pass 1. The same number as the last bar
    /// updates its prices, a higher number appends, and a lower number is ignored while still
    /// returning true. For example, with bars 1 to 5 loaded, 5 updates bar 5, 6 appends and 3
    /// changes nothing.
    /// </summary>
    public bool loadData(float open, float high, float low, float close, int barNum, int date, DateTime date2)
    {
      if (barNum == 1 && data.Count < 1)
      {
        data.Add(new DataBar(open, high, low, close, barNum, date, date2));
        return true;
      }

      if (data[data.Count - 1].BarNum == barNum)
      {
        if (data[data.Count - 1].Open != open)
          data[data.Count - 1].Open = open;
        if (data[data.Count - 1].High != high)
          data[data.Count - 1].High = high;
        if (data[data.Count - 1].Low != low)
          data[data.Count - 1].Low = low;
        if (data[data.Count - 1].Close != close)
          data[data.Count - 1].Close = close;

        return true;
      }
      else if (data[data.Count - 1].BarNum < barNum)
      {
        data.Add(new DataBar(open, high, low, close, barNum, date, date2));
        return true;
      }
      else if (data[data.Count - 1].BarNum > barNum)
      {
        return true;
      }

      return false;
    }
    /// <summary>
    /// Overload keyed by the DateTime: a matching Date2 updates that bar, otherwise a bar is
    /// appended, and the 1-based position is returned. A new bar stores the pre-add count as its
    /// bar number, so with three bars the fourth stores 3 and returns 4.
    /// </summary>
    public int loadData(float open, float high, float low, float close, DateTime date2)
    {
      int barIndex = 0;

      if (data.Count == 0)
      {
        data.Add(new DataBar(open, high, low, close, data.Count, barIndex, date2));
        return 1;
      }
      if (data.Exists(bar => bar.Date2 == date2))
      {
        barIndex = data.IndexOf(data.Find(bar => bar.Date2 == date2));
        data[barIndex].Open = open;
        data[barIndex].High = high;
        data[barIndex].Low = low;
        data[barIndex].Close = close;
        return ++barIndex;
      }
      else
      {
        barIndex = data.Count + 1;
        data.Add(new DataBar(open, high, low, close, data.Count, barIndex, date2));
        return barIndex;
      }


    }

    /// <summary>
    /// Bar 1 returns false at once and stores nothing. Later bars return true only once the bar
    /// number exceeds both 5 and NumBars.
    /// </summary>
    public bool kstop(int barNum)
    {

      int i, ii, iii, prevIndex = barNum - 1 - 1, prev2Index = barNum - 1 - 2, index = barNum - 1;
      float minv, maxv, rangeDeviation = 0, sma, fma;
      float closeSum = 0, rangeAverage = 0, squareSum = 0;
      bool oscl = false;

      suffData = false;

      if (prevIndex == -1)
      {
        return false;
      }

      if (barNum > 1 && barNum > prevBarNum)
      {
        tempprevLow = data[barNum - 1 - 1].Low;
        tempprevHigh = data[barNum - 1 - 1].High;
      }

      // If the bar at this position carries the same bar number, the staged previous values are
      // committed. Otherwise the bar numbers in the list have gaps, and the three indexes shift
      // back by one.
      if (barNum == 1 || barNum == data[barNum - 1].BarNum)
      {
        prevLow = tempprevLow;
        prevHigh = tempprevHigh;
        prevPO = tempprevPO;
      }
      else
      {
        prevIndex--; prev2Index--; index--;
      }

      // Each average uses up to sBars (then fBars) of the latest closes, ending at this bar. For
      // bar 5 with an SMA of 21, count is 5 and the closes at positions 0 to 4 are averaged.
      int count = Math.Min(barNum, sBars);
      for (i = barNum - count; i != barNum; i++)
      {
        closeSum += data[i].Close;
      }
      sma = closeSum / count;


      closeSum = 0;
      count = Math.Min(barNum, fBars);
      for (i = barNum - count; i != barNum; i++)
      {
        closeSum += data[i].Close;
      }
      fma = closeSum / count;

      // Equal averages count as a down trend.
      if (fma > sma)
      {
        oscl = true;
      }

      // From bar 3 on, the range spans the previous and current lows and highs plus the close two
      // bars back.
      if (barNum > 2)
      {
        minv = min3(prevLow, data[barNum - 1].Low, data[prev2Index].Close);
        maxv = max3(prevHigh, data[barNum - 1].High, data[prev2Index].Close);
      }
      else
      {
        minv = data[barNum - 1].Low;
        maxv = data[barNum - 1].High;
      }

      float PO = data[barNum - 1].Close;

      float x = maxv - minv;

      // The window is this range plus the stored Strd3 of the numBars - 1 bars before it. The
      // deviation is a population standard deviation. For NumBars 30 at bar 40, index is 39 and ii
      // runs from 10 to 38: 29 stored values plus x, divided by 30. The reference price then
      // starts from the previous bar's value instead of the close.
      if (barNum > 5 && barNum > numBars)
      {

        if (barNum > numBars)
        {
          suffData = true;
        }
        rangeAverage = x;

        for (ii = index - (numBars - 1); ii < index; ii++)
        {
          rangeAverage += data[ii].Strd3;
        }
        rangeAverage /= numBars;

        squareSum = (float)Math.Pow(x - rangeAverage, 2);

        for (ii = index - (numBars - 1); ii < index; ii++)
        {
          squareSum += (float)Math.Pow(data[ii].Strd3 - rangeAverage, 2);
        }

        rangeDeviation = (float)Math.Sqrt(squareSum / numBars);

        PO = data[prevIndex].pO;
      }

      // The reference price ratchets. In an up trend it moves to this bar's high when the trend
      // has just turned or the high is above it; a down trend works the same way with lows. For
      // example, with a previous value of 105 in an up trend, a high of 107 gives 107 and a high
      // of 103 keeps 105.
      if (oscl)
      {
        if (!data[prevIndex].oscl || PO < data[barNum - 1].High)
        {
          PO = data[barNum - 1].High;
        }

      }
      else
      {
        if (data[prevIndex].oscl || PO > data[barNum - 1].Low)
        {
          PO = data[barNum - 1].Low;
        }
      }


      // For example, if the previous Satr3 is 2, a range of 5 is cut to 3.5.
      if (x > data[prevIndex].Satr3 * GapDistanceMultiplier && data[prevIndex].Satr3 > 0)
        x = (data[prevIndex].Satr3 * GapDistanceMultiplier);

      data[barNum - 1].KStop_SET(PO, x, rangeAverage, rangeDeviation, oscl);

      if (barNum == 1)
      {
        tempprevLow = data[barNum - 1].Low;
        tempprevHigh = data[barNum - 1].High;
      }
      tempprevPO = PO;
      prevBarNum = barNum;

      return suffData;
    }

    /// <summary>
    /// Recomputes a loaded bar's deviation from stored Strd3 values alone, keeping its reference
    /// price and direction. The window is the bar itself and the numBars - 1 bars before it, so
    /// barNum must be at least numBars.
    /// </summary>
    public void ReCalcStop(int barNum)
    {
      float range = 0;
      float rangeAverage = 0;
      float Sdtr3 = 0;
      int i, ii;
      i = barNum - 1;

      range = data[barNum - 1].Strd3;

      for (ii = i - (numBars - 1); ii <= i; ii++)
      {
        rangeAverage += data[ii].Strd3;
      }


      rangeAverage /= numBars;

      float squareSum = (float)Math.Pow((range - rangeAverage), 2);

      for (ii = i - (numBars - 1); ii < i; ii++)
      {
        squareSum += (float)Math.Pow(data[ii].Strd3 - rangeAverage, 2);
      }

      Sdtr3 = (float)Math.Sqrt((squareSum / numBars));

      data[barNum - 1].KStop_SET(data[barNum - 1].pO, range, rangeAverage, Sdtr3, data[barNum - 1].oscl);

    }
    /// <summary>
    /// The distance Satr3 + Sdtr3 * value is subtracted from the reference price in an up trend and
    /// added in a down trend. For example, with pO 100, Satr3 2, Sdtr3 0.5 and value 2.2 in an up
    /// trend: 100 - 3.1 = 96.9.
    /// </summary>
    public float getVal(float value, int barNum)
    {
      int i;
      i = barNum - 1;
      float stop = data[i].pO;
      float distance = data[i].Satr3 + (data[i].Sdtr3 * value);

      if (data[i].oscl)
      {
        stop -= distance;
      }
      else
      {
        stop += distance;
      }
      return stop;
    }


    /// <summary>
    /// Returns only the distance getVal uses, without the reference price or direction.
    /// </summary>
    public float getRevVal(float value, int barNum)
    {
      int i;
      i = barNum - 1;
      return data[i].Satr3 + (data[i].Sdtr3 * value);
    }

    private float min3(float a, float b, float c)
    {
      float min = a;
      if (b < a)
        min = b;
      if (c < min)
        min = c;

      return min;
    }
    private float max3(float a, float b, float c)
    {
      float max = a;
      if (b > a)
        max = b;
      if (c > max)
        max = c;

      return max;
    }
  }
}
