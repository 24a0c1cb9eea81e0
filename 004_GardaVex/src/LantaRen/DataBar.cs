/*
 * Holds one bar of PermSto's history: its high, low and close, plus the stage values kperm stores
 * for that bar in KTM, TDF and TDS.
 */
namespace LantaRen
{
    class DataBar
    {
        public double High;
        public double Low;
        public double Close;
        public float KTM;
        public double TDF;
        public double TDS;
        public double avgDS;
        public double avgDF;
        public int BarNum;
        public int prevCode;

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
