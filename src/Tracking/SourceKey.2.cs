namespace DpsMeter.Tracking
{
    /// <summary>
    /// What a hit is credited to, packed into one int: 8 bits of SourceKind, 24 of id.
    ///
    /// The id is biased into the field rather than stored raw, so negative ids survive the packing.
    /// </summary>
    public static class SourceKey
    {
        /// <summary>
        /// Kind only; the id packs as 0.
        /// </summary>
        public static readonly int Unattributed = Pack(SourceKind.Unattributed);

        private const int IdMask = 0x00FFFFFF;
        private const int IdBias = 0x00800000;

        public static int Pack(SourceKind kind, int id = 0)
        {
            // Example: id -1 gives 0x7FFFFF, and id 0 gives 0x800000. Ids outside -2^23 to 2^23-1
            // wrap.
            int biased = (id + IdBias) & IdMask;
            return ((byte)kind << 24) | biased;
        }

        public static SourceKind KindOf(int key) => (SourceKind)((key >> 24) & 0xFF);

        /// <summary>
        /// Reverses the bias: 0x7FFFFF - 0x800000 = -1.
        /// </summary>
        public static int IdOf(int key) => (key & IdMask) - IdBias;
    }
}
