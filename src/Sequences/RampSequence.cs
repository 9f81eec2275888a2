/*
 * Produces a sawtooth hopping pattern: channel i is baseHz + i * hopHz, and the position wraps
 * from the last channel back to the first. The indexer and Next both shift the position by Offset
 * modulo the length, so changing Offset rotates the pattern without rebuilding it. Next advances
 * the stored index with a compare-and-swap loop, so concurrent callers each move it one step.
 */
using System;
using System.Threading;

namespace FHR.Sequences
{
    class RampSequence : ISpreadSequence
    {
        private ulong length;
        private ulong[] sequence;
        private long index;
        private ulong offset;

        public RampSequence(ulong baseHz, ulong hopHz, ulong numChans)
        {
            length = numChans;
            sequence = new ulong[length];
            index = 0;
            offset = 0;

            for (ulong i = 0; i < length; i++)
            {
                // Example: base 14,000,000, hop 1,000 and 5 channels give 14,000,000 through
                // 14,004,000 in 1,000 Hz steps.
                sequence[i] = baseHz + i * hopHz;
            }
        }

        public ulong this[ulong i]
        {
            get
            {
                return sequence[(i + Thread.VolatileRead(ref offset)) % length];
            }
        }

        public ulong Index
        {
            get
            {
                return (ulong)Thread.VolatileRead(ref index);
            }
            set
            {
                // The decimal-to-long cast throws OverflowException for values above
                // long.MaxValue.
                Thread.VolatileWrite(ref index, (long)Math.Abs((decimal)value));
            }
        }

        public ulong Offset
        {
            get
            {
                return Thread.VolatileRead(ref offset);
            }
            set
            {
                Thread.VolatileWrite(ref offset, value);
            }
        }

        public ulong Next()
        {
            long origIndx, currIndex;
            do
            {
                origIndx = Thread.VolatileRead(ref index);
                currIndex = origIndx + 1;
                // Wraps the last position to 0, so steps taken by Next keep the index below
                // length.
                if (currIndex == (long)length)
                {
                    currIndex = 0;
                }
            }
            while (Interlocked.CompareExchange(ref index, currIndex, origIndx) != origIndx);

            return (sequence[((ulong)currIndex + offset) % length]);
        }

        public ulong Length
        {
            get
            {
                return length;
            }
        }
    }
}
