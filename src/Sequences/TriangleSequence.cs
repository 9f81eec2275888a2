/*
 * Produces a back-and-forth hopping pattern: frequencies climb from baseHz in hopHz steps to the
 * top channel, then step back down, without repeating either end. The table is built once. The
 * indexer and Next shift the position by Offset modulo the length. Next advances the shared index
 * with a compare-and-swap loop that wraps to zero.
 */
using System;
using System.Threading;

namespace FHR.Sequences
{
    class TriangleSequence : ISpreadSequence
    {
        private ulong length;
        private ulong[] sequence;
        private long index;
        private ulong offset;

        public TriangleSequence(ulong baseHz, ulong hopHz, ulong numChans)
        {
            // Each end channel appears once per cycle, so numChans channels give 2 * numChans - 2
            // entries.
            length = numChans * 2 - 2;
            sequence = new ulong[length];
            index = 0;
            offset = 0;
            // Starts one step below baseHz, so the first increment lands on baseHz.
            ulong freqHz = baseHz - hopHz;
            for (ulong i = 0; i < length; i++)
            {
                if (i < numChans)
                {
                    freqHz = freqHz + hopHz;
                }
                else
                {
                    freqHz = freqHz - hopHz;
                }
                // Example: base 100, hop 10 and 4 channels give 100, 110, 120, 130, 120, 110, then
                // repeat from 100.
                sequence[i] = freqHz;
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
