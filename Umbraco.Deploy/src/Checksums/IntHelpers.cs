/*
 * Extension helpers that rotate a 64-bit value left or right and read a ulong from a byte array at
 * an offset.
 */
using System;


namespace Umbraco.Deploy.Checksums
{
    ///<summary>
    ///Bit helpers for 64-bit unsigned integers.
    ///</summary>
    internal static class IntHelpers
    {
        public static ulong RotateLeft(this ulong original, int bits)
        {
            ulong left = (original << bits);
            // C# masks ulong shift counts to 6 bits, so with bits = 0 this shift becomes a shift
            // of 0. Both halves then equal the original, and so does the OR.
            ulong right = (original >> (64 - bits));
            return left | right;
        }

        public static ulong RotateRight(this ulong original, int bits)
        {
            ulong left = (original >> bits);
            ulong right = (original << (64 - bits));
            return left | right;
        }

        public static ulong GetUInt64(this byte[] bb, int pos)
        {
            // Reads 8 bytes starting at pos in the machine's byte order, so pos must leave at
            // least 8 bytes in bb.
            return BitConverter.ToUInt64(bb, pos);
        }
    }
}
