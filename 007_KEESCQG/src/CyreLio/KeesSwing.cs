namespace CyreLio
{
    class KeesSwing
    {
        public int barnumber;
        public double price;
        public bool KeeSwing;
        public KeesSwing(double Price ,int BarNumber)
        {
            barnumber = BarNumber;
            price = Price;
            // Every new swing starts unconfirmed; callers must set KeeSwing explicitly.
            KeeSwing = false;
        }
    }
}
