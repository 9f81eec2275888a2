/*
 * Always yields one fixed frequency. Length is 1, so FHSS computes index 0 at every hop. Index
 * reads as 0 and ignores writes. The indexer and Next return the same value whatever the position.
 * Offset is stored but does not affect the result.
 */
using System;
using System.Threading;

namespace FHR.Sequences
{
    class ConstSequence : ISpreadSequence
    {
        ulong freqHz;
        ulong offset;

        public ConstSequence(ulong freqHz)
        {
            this.freqHz = freqHz;
        }

        public ulong this[ulong i]
        {
            get
            {
                return freqHz;
            }
        }

        public ulong Index
        {
            get
            {
                return 0;
            }
            set
            {
                // do nothing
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
            return freqHz;
        }

        public ulong Length
        {
            get
            {
                return 1;
            }
        }
    }
}
