/*
 * Produces a pseudo-random hop sequence over a table of evenly spaced channel frequencies. Each
 * sequence position plus a shared offset is hashed together with the ASCII key, and the digest
 * picks a table entry. The same key, hash and position therefore always give the same frequency.
 * Next advances a shared atomic counter, while the indexer looks up any position without moving
 * it.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Threading;

namespace FHR.Sequences
{
    class HashSequence : ISpreadSequence
    {
        private ulong length;
        private UInt64[] sequence;
        private long index;
        private ulong offset;
        private HashAlgorithm hash;
        private byte[] key;

        public enum HashFunction
        {
            RIPEMD160,
            SHA1,
            SHA256,
            SHA384,
            SHA512
        };

        /// <summary>
        /// The table holds baseHz + i * hopHz for each i below numChans: base 14000000, hop 5000
        /// and three channels give 14000000, 14005000 and 14010000.
        /// </summary>
        public HashSequence(ulong baseHz, ulong hopHz, ulong numChans, HashFunction function, string key)
        {
            length = numChans;
            sequence = new UInt64[numChans];
            index = 0;
            offset = 0;

            switch (function)
            {
                case HashFunction.RIPEMD160:
                    hash = new RIPEMD160Managed();
                    break;
                case HashFunction.SHA1:
                    hash = new SHA1Managed();
                    break;
                case HashFunction.SHA256:
                    hash = new SHA256Managed();
                    break;
                case HashFunction.SHA384:
                    hash = new SHA384Managed();
                    break;
                case HashFunction.SHA512:
                    hash = new SHA512Managed();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("Unsupported hash function specified");
            }

            this.key = Encoding.ASCII.GetBytes(key);

            for (ulong i = 0; i < length; i++)
                sequence[i] = baseHz + (i * hopHz);
        }

        private ulong IndexToFrequency(ulong index)
        {
            byte[] indexBytes = BitConverter.GetBytes(index);
            byte[] input = new byte[indexBytes.Length + key.Length];
            Array.Copy(indexBytes, input, indexBytes.Length);
            Array.Copy(key, 0, input, indexBytes.Length, key.Length);
            // The hash instance keeps state while it hashes, so calls from two threads take turns.
            byte[] digest;
            Monitor.Enter(hash);
            try
            {
                digest = hash.ComputeHash(input);
            }
            finally
            {
                Monitor.Exit(hash);
            }
            // The first eight digest bytes, read as a UInt64, are reduced modulo the channel
            // count; a numChans of zero makes this throw DivideByZeroException.
            return sequence[BitConverter.ToUInt64(digest, 0) % length];
        }

        #region ISpreadSequence Members

        public ulong this[ulong i]
        {
            get { return IndexToFrequency(i + Thread.VolatileRead(ref offset)); }
        }

        public ulong Index
        {
            get
            {
                return (ulong)(Thread.VolatileRead(ref index));
            }
            set
            {
                // Values above long.MaxValue make the decimal-to-long conversion throw
                // OverflowException.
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
            // The counter is incremented before use, so the first Next after construction hashes
            // position 1 plus offset, not position 0.
            return IndexToFrequency((ulong)(Interlocked.Increment(ref index)) + offset);
        }

        public ulong Length
        {
            // Reports the full ulong position range rather than numChans, since positions are
            // hashed rather than used as table indexes.
            get { return ulong.MaxValue; }
        }

        #endregion
    }
}
