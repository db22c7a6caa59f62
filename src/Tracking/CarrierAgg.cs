namespace DpsMeter.Tracking
{
    public struct CarrierAgg
    {
        public double Damage;
        public int Hits, Crits;
        /// <summary>
        /// One minion hit makes this carrier's source forwarded even with a single carrier.
        /// </summary>
        public bool Minion; // a minion hit landed on this item carrier
    }
}
