namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// Class for getting and setting individual bits. 
    /// </summary>
    public class Bit
    {
        /// <summary>
        /// Returns the bit value of the given variable.
        /// </summary>
        /// <param name="var">Variable to be operated on.</param>
        /// <param name="position">Zero based bit position.</param>
        /// <returns>True or False</returns>
        public static bool Get(uint var, byte position)
        {
            return ((var & ((uint)(((uint)1 << position)))) != 0);
        }

        /// <summary>
        /// Used to set or clear a single bit.
        /// </summary>
        /// <param name="var">Value to modify.</param>
        /// <param name="position">Bit position to set.</param>
        /// <param name="newBitValue">New bit value (True or False).</param>
        /// <returns>Value with bit set.</returns>
        public static uint Set(uint var, byte position, bool newBitValue)
        {
            uint bitsecPerSession = (uint)(0x01 << position);
            if (position <= 32)
            {
                if (newBitValue)
                    // set bit to 1
                    return var | bitsecPerSession;
                else
                    // clear bit to 0
                    return var & (bitsecPerSession ^ 0xffffffff);
            }

            return 666;
        }
    }
}
