/*
 * Tests the spreading sequences. Ramp and triangle are checked against explicit tables, through
 * the indexer, Offset and Next. The constant sequence should ignore index and offset. Each hash
 * function should be deterministic for a key, stay on the channel grid, differ between keys and
 * give the same results when two threads share one sequence. RIPEMD160 is checked against a
 * published digest.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FHR.Sequences;
using Xunit;

namespace FHR.Tests
{
    public class SequenceTests
    {
        [Theory]
        [InlineData("ramp", new ulong[] { 100, 110, 120, 130 })]
        [InlineData("triangle", new ulong[] { 100, 110, 120, 130, 120, 110 })]
        public void TableRotatesWithOffsetAndNextWrapsAtLength(string kind, ulong[] table)
        {
            // With base 100, hop 10 and 4 channels, the ramp gives 100 to 130. The triangle climbs
            // and comes back without repeating its ends, so it has 6 entries.
            ISpreadSequence sequence = kind == "ramp" ? (ISpreadSequence)new RampSequence(100, 10, 4) : new TriangleSequence(100, 10, 4);
            Assert.Equal((ulong)table.Length, sequence.Length);
            for (ulong i = 0; i < sequence.Length; i++)
            {
                Assert.Equal(table[i], sequence[i]);
            }

            // Offset 1 shifts every index by one: sequence[0] is table[1], and the last index
            // wraps to table[0].
            sequence.Offset = 1;
            Assert.Equal(table[1], sequence[0]);
            Assert.Equal(table[0], sequence[sequence.Length - 1]);
            // Next returns the entry after the current index. For the ramp, with offset 1 and
            // index 0, the four calls give 120, 130, 100 and 110, and index is back at 0 after a
            // full cycle.
            for (ulong i = 1; i <= sequence.Length; i++)
            {
                Assert.Equal(table[(i + 1) % sequence.Length], sequence.Next());
            }
            Assert.Equal(0UL, sequence.Index);
        }

        [Fact]
        public void ConstSequenceStaysOnItsChannel()
        {
            ConstSequence sequence = new ConstSequence(7074000);
            sequence.Offset = 3;
            // Neither a large index nor an offset moves a constant sequence off its single
            // channel.
            Assert.Equal(7074000UL, sequence[12345]);
            Assert.Equal(7074000UL, sequence.Next());
            Assert.Equal(1UL, sequence.Length);
        }

        [Fact]
        public async Task HashSequenceFollowsItsKeyAndPicksChannelsFromItsTable()
        {
            foreach (HashSequence.HashFunction function in Enum.GetValues(typeof(HashSequence.HashFunction)))
            {
                HashSequence first = new HashSequence(14000000, 1000, 10, function, "net1");
                HashSequence again = new HashSequence(14000000, 1000, 10, function, "net1");
                HashSequence other = new HashSequence(14000000, 1000, 10, function, "net2");
                List<ulong> run = new List<ulong>();
                List<ulong> otherRun = new List<ulong>();
                for (ulong i = 0; i < 32; i++)
                {
                    ulong freqHz = first[i];
                    Assert.Equal(freqHz, again[i]);
                    // Base 14,000,000, hop 1000 and 10 channels put every frequency on one of
                    // 14,000,000, 14,001,000 up to 14,009,000.
                    Assert.InRange(freqHz, 14000000UL, 14009000UL);
                    Assert.Equal(0UL, freqHz % 1000);
                    run.Add(freqHz);
                    otherRun.Add(other[i]);
                }
                // A different key must change at least one of the 32 picks.
                Assert.NotEqual(run, otherRun);

                // Two threads call the indexer of one sequence at once, so they share its hash
                // instance.
                ulong[] parallel = new ulong[20000];
                // Odd indices are computed on a long-running thread while even ones are computed
                // here, and all of them are compared with again, which only the test thread uses.
                Task odd = Task.Factory.StartNew(() =>
                {
                    for (int i = 1; i < parallel.Length; i += 2)
                    {
                        parallel[i] = first[(ulong)i];
                    }
                }, TaskCreationOptions.LongRunning);
                for (int i = 0; i < parallel.Length; i += 2)
                {
                    parallel[i] = first[(ulong)i];
                }
                await odd;
                for (int i = 0; i < parallel.Length; i++)
                {
                    Assert.Equal(again[(ulong)i], parallel[i]);
                }
            }
        }

        [Fact]
        public void RIPEMD160AgreesWithPublishedVector()
        {
            // RIPEMD-160("message digest"): the index is the first 8 bytes, the key the rest.
            byte[] digest = Convert.FromHexString("5d0689ef49d2fae572b881b123a85ffa21595f36");
            // Base 0 and hop 1 make the frequency equal to the channel number. So the result must
            // be the first eight digest bytes, read as the index was, modulo 1000.
            HashSequence sequence = new HashSequence(0, 1, 1000, HashSequence.HashFunction.RIPEMD160, "digest");
            ulong index = BitConverter.ToUInt64(System.Text.Encoding.ASCII.GetBytes("message "), 0);
            Assert.Equal(BitConverter.ToUInt64(digest, 0) % 1000, sequence[index]);
        }
    }
}
