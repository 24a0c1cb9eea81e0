namespace CyreLio
{
    class KeesSwing
    {
        public int barnumber;
        public double price;
        public bool KeySwing;
        public KeesSwing(double Price ,int BarNumber)
        {
            barnumber = BarNumber;
            price = Price;
            // Every new swing starts as no key swing; callers must set KeySwing explicitly.
            KeySwing = false;
        }
    }
}
