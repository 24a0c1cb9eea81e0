/*
 * Keeps a list of DataBar records with 1-based bar numbers and, for each bar, derives a range from
 * its high and low. The range is widened by the previous bar's high and low and by the close two
 * bars back. It then averages the latest NumBars values and takes their standard deviation,
 * passing all three to the bar through KRev_SET. krev indexes data by barNum-1 and reads values
 * stored on earlier bars, so loadData must run for a bar before krev, and bars must arrive in
 * ascending order. getVal turns a bar's atr3 and dtr3 into a level for a given multiplier.
 */
using System;
using System.Collections.Generic;

using DATABAR;

namespace REVS
{
	class RevAmounts
	{
		private float prevLow;
		private float prevHigh;
		private float tempprevLow;
		private float tempprevHigh;
		private int prevDate;
		private int tempprevDate;
		private int numBars;
		private int prevBarNum;
		private bool intraday;
		private bool d3NB;
		
		private List<DataBar> data = new List<DataBar>();
		
		private float GapDistanceMultiplier = 1.75f;
		
		public RevAmounts(int num, bool intra)
		{
			numBars = num;
			intraday = intra;
			prevLow = 0.0f;
			prevHigh = 0.0f;
			prevDate = 0;
			tempprevLow = 0.0f;
			tempprevHigh = 0.0f;
			tempprevDate = 0;      
			d3NB = false;
			prevBarNum = 0;
		}

		~RevAmounts()
		{
			data = new List<DataBar>();//Reset the dataBase
		}

		/// <summary>
		/// Until a bar numbered 1 arrives, every call returns false. A call with the last bar's
		/// number overwrites its prices; a higher number appends; a lower number is ignored but
		/// returns true.
		/// </summary>
		public bool loadData(float open, float high, float low, float close, int barNum, int date)
		{
			if ((barNum == 1) && (data.Count < 1))
			{
				data.Add(new DataBar(open, high, low, close, barNum, date));
				return true;
			}
			else if (data.Count < 1)
			{
				return false;
			}
			else
			{
				if (data[data.Count - 1].BarNum == barNum)
				{
					if (data[data.Count - 1].Open != open)
					{
						data[data.Count - 1].Open = open;
					}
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
				else
				{
					if (data[data.Count - 1].BarNum < barNum)
					{
						data.Add(new DataBar(open, high, low, close, barNum, date));
						return true;
					}
					else
					{
						if (data[data.Count - 1].BarNum > barNum)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		public bool krev(int barNum)
		{
			int i;
			int prevIndex = (barNum - 1) - 1;
			int prevCloseIndex = ((barNum - 1) - 1) - 1;
			int index = (barNum - 1);

			float diffHL;
			float rangeAverage = 0.0f;
			float stanDeviation = 0.0f;
			bool set = false;
			float low = 0.0f;
			float high = 0.0f;

			// Bar number 1 returns false here, with nothing stored on the bar.
			if (prevIndex == -1) return false;

			if ((barNum > 1) && (barNum > prevBarNum))
			{
				tempprevLow = data[barNum - 1 - 1].Low;
				tempprevHigh = data[barNum - 1 - 1].High;
			}

			if ((barNum == 1) || (barNum == data[barNum - 1].BarNum))
			{
				prevLow = tempprevLow;
				prevHigh = tempprevHigh;
				prevDate = tempprevDate;
			}
			else
			{
				prevIndex--;
				prevCloseIndex--;
				index--;
			}

			// From bar 3 the range spans the previous high and low, this bar, and the close at
			// prevCloseIndex, two bars before it; bar 2 uses only its own high minus low.
			if (barNum > 2)
			{
				low = min3(prevLow, data[barNum - 1].Low, data[prevCloseIndex].Close);
				high = max3(prevHigh, data[barNum - 1].High, data[prevCloseIndex].Close);
			}
			else
			{
				low = data[barNum - 1].Low;
				high = data[barNum - 1].High;
			}

			diffHL = high - low;
			// Both limits apply: with NumBars 30 the statistics start at bar 31, and with NumBars
			// 3 at bar 6. Before that, the average and deviation stay 0 and set stays false.
			if ((barNum > 5) && (barNum > numBars))
			{
				if (barNum > numBars)
				{
					set = true;
				}
				rangeAverage = diffHL;
				// The current range plus the NumBars-1 stored values before it give NumBars
				// samples; e.g. NumBars 30 uses indices index-29 to index-1.
				for (i = (index - (numBars - 1)); i < index; i++)
				{
					rangeAverage = rangeAverage + data[i].trd3;
				}
				rangeAverage = rangeAverage / numBars;
				stanDeviation = (float)Math.Pow((diffHL - rangeAverage), 2);
				for (i = (index - (numBars - 1)); i < index; i++)
				{
					stanDeviation = stanDeviation + (float)Math.Pow((data[i].trd3 - rangeAverage), 2);
				}
				stanDeviation = (float)Math.Sqrt(stanDeviation / numBars);
			}

			// The cap comes after the statistics, so it changes only the range passed to KRev_SET.
			// For example, a previous atr3 of 2.0 caps the range at 3.5.
			if ((diffHL > ((data[prevIndex].atr3) * GapDistanceMultiplier)) && (data[prevIndex].atr3 > 0))
			{
				diffHL = ((data[prevIndex].atr3) * GapDistanceMultiplier);
			}

			data[barNum - 1].KRev_SET(diffHL, rangeAverage, stanDeviation);

			if (barNum == 1)
			{
				tempprevLow = data[barNum - 1].Low;
				tempprevHigh = data[barNum - 1].High;
			}

			tempprevDate = data[barNum - 1].Date;
			this.prevBarNum = barNum;

			return set;
		}

		/// <summary>
		/// Example: with atr3 10, dtr3 2 and value 2.2, the result is 10 + 2 × 2.2 = 14.4.
		/// </summary>
		public float getVal(float value, int barNum)
		{
			int i = barNum - 1;
			return data[i].atr3 + data[i].dtr3 * value;
		}
		
		#region Private Functions
		/// <summary>
		/// When values tie, the earlier argument is kept; max3 below works the same way.
		/// </summary>
		private float min3(float a, float b, float c)
		{
			float temp = a;
			if (b < a)
			{
				temp = b;
			}
			if (c < temp)
			{
				temp = c;
			}
			return temp;
		}

		private float max3(float a, float b, float c)
		{
			float temp = a;
			if (b > a)
			{
				temp = b;
			}
			if (c > temp)
			{
				temp = c;
			}
			return temp;
		}
		#endregion
	}
}
