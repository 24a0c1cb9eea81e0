/*
 * Pairs a price peak index with the momentum peak index matched to it.
 */
namespace ValnoLix
{
    class peakMatches
    {
        public int PricePeakIndex;
        public int MomentumPeakIndex;

        public peakMatches(int ppi, int mpi)
        {
            PricePeakIndex = ppi;
            MomentumPeakIndex = mpi;
        }
    }
}
