/*
 * Packs a source kind and a signed id into one int, with the kind in the top byte and the id
 * biased by 2^23 into the low 24 bits. Ids from -8388608 to 8388607 round-trip. Example:
 * Pack(kind, -1) stores 0x7FFFFF, and IdOf gives back -1.
 */
using RoR2;

namespace DpsMeter.Tracking
{
    public static class SourceKey
    {
        private const int IdMask = 0xFFFFFF;
        private const int IdBias = 1 << 23;
        public const int GummyClone = 1 << 16;
        public static readonly int Unattributed = Pack(SourceKind.Unattributed);

        public static int Pack(SourceKind kind, int id = 0)
        {
            int biased = (id + IdBias) & IdMask;
            return ((byte)kind << 24) | biased;
        }

        public static SourceKind KindOf(int key) => (SourceKind)((key >> 24) & 0xFF);

        public static int IdOf(int key) => (key & IdMask) - IdBias;

        /// <summary>
        /// Example: slot 2 and body 5 give 2 | (6 &lt;&lt; 4) = 98, and SkillBody(98) returns 5.
        /// </summary>
        public static int SkillId(DamageSource slot, BodyIndex body) => ((byte)slot & 0xF) | (((int)body + 1) << 4);

        public static DamageSource SkillSlot(int id) => (DamageSource)((byte)(id & 0xF));

        public static BodyIndex SkillBody(int id) => (BodyIndex)((id >> 4) - 1);

        /// <summary>
        /// Keeps the low 16 bits, dropping GummyClone and any higher bits.
        /// </summary>
        public static int MinionBody(int id) => id & 0xFFFF;
    }
}
