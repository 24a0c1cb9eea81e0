/*
 * Holds one bar's high, low and close together with the values PermFunctionV95 computes for it and
 * reads back later.
 */
namespace IxmeVan
{
    class DataBar
    {
        public double High, Low, Close, TDF, TDS, avgDS, avgDF;

        public float KTM;
        public int BarNum, prevCode;

        public DataBar(float high, float low, float close, int barNum)
        {
            High = high;
            Low = low;
            Close = close;
            BarNum = barNum;
            prevCode = 0;
        }
    }
}
