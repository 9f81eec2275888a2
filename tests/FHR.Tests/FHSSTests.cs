/*
 * Tests FHSS against the wall clock. One test checks that each hop lands on the channel computed
 * from the current time plus RXOffset, divided by the period. Another checks that a single-channel
 * sequence tunes only once. A third checks that a callback outlasting the period raises Missed.
 * Until is a polling wait that RadioControlTests reuses.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using FHR.Sequences;
using Xunit;

namespace FHR.Tests
{
    public class FHSSTests
    {
        private static readonly TimeSpan Period = TimeSpan.FromMilliseconds(100);

        public FHSSTests()
        {
            // The test host keeps pool threads busy; an overlapping firing needs a free one.
            ThreadPool.SetMinThreads(16, 16);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(50)]
        public void HopsToTheChannelOfTheClockDerivedIndex(int rxOffsetMs)
        {
            // The offset is converted from milliseconds to ticks: 50 ms gives 500,000 ticks, which
            // is half of the 100 ms period.
            long offset = rxOffsetMs * TimeSpan.TicksPerMillisecond;
            RampSequence sequence = new RampSequence(1000, 1, 7);
            ConcurrentQueue<ulong[]> hops = new ConcurrentQueue<ulong[]>();
            FHSS fhss = new FHSS(freqHz =>
            {
                // The expected channel is recomputed inside the callback from the same clock. For
                // example, ticks plus offset equal to 23,000,000 gives index 23 % 7 = 2, and
                // RampSequence(1000, 1, 7) then maps that to 1002 Hz.
                ulong index = (ulong)((DateTime.UtcNow.Ticks + offset) / Period.Ticks) % 7;
                hops.Enqueue(new ulong[] { freqHz, 1000 + index });
            }, sequence, Period);
            fhss.RXOffset = offset;
            fhss.Start();
            // Four hops span several periods, so the index has to advance and wrap correctly, not
            // just match once.
            Until(() => hops.Count >= 4);
            fhss.Stop();

            foreach (ulong[] hop in hops)
            {
                Assert.Equal(hop[1], hop[0]);
            }
        }

        [Fact]
        public void ConstSequenceTunesOnce()
        {
            int calls = 0;
            // The callback runs off the test thread, so the count is incremented with Interlocked.
            FHSS fhss = new FHSS(freqHz => Interlocked.Increment(ref calls), new ConstSequence(7074000), Period);
            fhss.Start();
            // Five periods give FHSS repeated chances to retune. A one-entry sequence must still
            // produce exactly one call.
            Thread.Sleep(Period * 5);
            fhss.Stop();
            Assert.Equal(1, calls);
        }

        [Fact]
        public void CallbackOverrunningThePeriodIsCountedAsMissed()
        {
            int calls = 0;
            FHSS fhss = new FHSS(freqHz =>
            {
                // Only the first call blocks, for three periods, so later firings overlap it and
                // have to be counted in Missed.
                if (Interlocked.Increment(ref calls) == 1)
                {
                    Thread.Sleep(Period * 3);
                }
            }, new RampSequence(1000, 1, 7), Period);
            fhss.Start();
            Until(() => fhss.Missed > 0);
            fhss.Stop();
        }

        /// <summary>
        /// Polls every 10 ms and fails the test with "timed out" once 10 seconds pass without the
        /// condition holding.
        /// </summary>
        internal static void Until(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(10);
            }
        }
    }
}
