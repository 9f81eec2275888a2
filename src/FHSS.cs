/*
 * Drives frequency hopping on a schedule aligned to UTC. An RTCTimer fires once per hop period,
 * and FHCallback maps the current time, shifted by the active RX or TX offset, to a position in an
 * ISpreadSequence. The callback receives the new frequency only when it differs from the last one.
 * The TX flag selects which of the two offsets the timer uses, so switching it moves later hop
 * boundaries. Skipped firings are drained from the timer on each hop and summed here until the
 * next Start.
 */
using System;
using System.Threading;
using FHR.Sequences;

namespace FHR
{
    class FHSS
    {
        public delegate void FHSSCallback(ulong freqHz); // called upon hop

        private FHSSCallback Callback;
        private ISpreadSequence Sequence;
        private TimeSpan HopPeriod;
        private RTCTimer FHSSTimer;

        /// <summary>
        /// Running total of skipped hops since Start. The timer's own count is cleared each time it
        /// is read, so each hop adds it in here.
        /// </summary>
        private long _Missed;
        /// <summary>
        /// Set to zero by Start, so the first hop calls the callback unless the sequence yields 0.
        /// </summary>
        private ulong LastFreqHz;

        private byte tx;
        private long _RXOffset;
        private long _TXOffset;

        public FHSS(FHSSCallback callback, ISpreadSequence sequence, TimeSpan hopPeriod)
        {
            Callback = callback;
            Sequence = sequence;
            HopPeriod = hopPeriod;
            _Missed = 0;
            // The timer is non-concurrent: a firing that arrives while the previous FHCallback is
            // still running is dropped and counted as missed, not run in parallel.
            FHSSTimer = new RTCTimer(FHCallback, false);
            FHSSTimer.Every(hopPeriod);
        }

        public long RXOffset
        {
            get
            {
                return _RXOffset;
            }

            set
            {
                _RXOffset = value;
                // Only the offset for the current direction is pushed to the timer; the other is
                // stored until TX switches.
                if (!TX)
                {
                    FHSSTimer.Offset = value;
                }
            }
        }

        public long TXOffset
        {
            get
            {
                return _TXOffset;
            }
            set
            {
                _TXOffset = value;
                if (TX)
                {
                    FHSSTimer.Offset = value;
                }
            }
        }

        private ulong TimeToIndex(DateTime timeUTC)
        {
            // Example: with a 100 ms hop period (1,000,000 ticks) and a 10-entry sequence,
            // 123,456,789,000,000 ticks gives hop 123,456,789 and index 9.
            return (ulong)(timeUTC.Ticks / HopPeriod.Ticks) % Sequence.Length;
        }

        public void Start()
        {
            Sequence.Index = TimeToIndex(DateTime.UtcNow);
            _Missed = 0;
            LastFreqHz = 0;
            FHSSTimer.Start(null);
        }

        public void Stop()
        {
            FHSSTimer.Stop();
        }

        public ulong Missed
        {
            get
            {
                return (ulong)Thread.VolatileRead(ref _Missed);
            }
        }

        public long Latency
        {
            get
            {
                return FHSSTimer.Latency;
            }
        }

        /// <summary>
        /// The index is recomputed from the current time plus the timer's offset, the instant the
        /// timer aligns to, so a skipped firing does not desynchronise later hops.
        /// </summary>
        private void FHCallback(Object state)
        {
            // Reading FHSSTimer.Missed clears the timer's count, so each skipped firing is added
            // here exactly once.
            Interlocked.Add(ref _Missed, FHSSTimer.Missed);

            ulong hopIndex = TimeToIndex(DateTime.UtcNow.AddTicks(FHSSTimer.Offset));

            Sequence.Index = hopIndex;

            ulong freqHz = Sequence[hopIndex];

            // Consecutive equal frequencies, as from a ConstSequence, produce no callback after
            // the first.
            if (freqHz != LastFreqHz)
            {
                LastFreqHz = freqHz;

                Callback(freqHz);
            }

            // Re-arms the timer for the next period boundary measured from now, which also updates
            // Latency.
            FHSSTimer.Next();
        }

        public bool TX
        {
            get
            {
                return Thread.VolatileRead(ref tx) == 1;
            }
            set
            {
                Thread.VolatileWrite(ref tx, value ? (byte)1 : (byte)0);
                if (value)
                {
                    FHSSTimer.Offset = _TXOffset;
                }
                else
                {
                    FHSSTimer.Offset = _RXOffset;
                }
            }
        }
    }
}
