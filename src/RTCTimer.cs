/*
 * Fires a callback at each multiple of a fixed period in UTC ticks, shifted by an offset, rather
 * than at intervals counted from Start. Next finds the time left until the next boundary and arms
 * a System.Threading.Timer. RTCCallBack guards against an early firing by spinning or rescheduling
 * until that boundary, then runs the callback. Optionally it runs the callback under a lock, which
 * turns overlapping firings into a missed count. Every must set the period before Start, because
 * Next divides by Period.Ticks.
 */
using System;
using System.Threading;

namespace FHR
{
    // A timer that runs on a rigid schedule based on UTC, similar to an RTC.
    class RTCTimer
    {
        /// <summary>
        /// Chooses how RTCCallBack handles a firing that arrives before target: re-arm the timer
        /// for the remainder, or busy-wait until target is reached.
        /// </summary>
        public enum EarlyFireCorrection
        {
            ReSchedule,
            Spin,
        }

        private EarlyFireCorrection correction = EarlyFireCorrection.Spin;
        private TimerCallback CallBack;
        private TimeSpan Period;
        private volatile bool run;
        /// <summary>
        /// Held for the duration of the callback in non-concurrent mode; a firing that cannot take
        /// it at once is counted in missed.
        /// </summary>
        private Object CallingBack; // will be exclusively acquired
        private Timer timer;
        private Object state;
        private long missed;
        private bool concurrent;
        /// <summary>
        /// Ticks added to UtcNow before aligning, which moves every firing boundary by the same
        /// amount.
        /// </summary>
        private long offset;
        private long _Latency;
        /// <summary>
        /// The boundary the current arming aims at; RTCCallBack compares against it to detect early
        /// firing.
        /// </summary>
        private DateTime target;

        public RTCTimer(TimerCallback callback, bool concurrent)
        {
            CallBack = callback;
            run = false;
            timer = new Timer(RTCCallBack);
            missed = 0;
            this.concurrent = concurrent;
            Offset = 0;
            _Latency = 0;
            CallingBack = new Object();
        }

        public void Every(TimeSpan period)
        {
            Period = period;
        }

        public void Start(Object state)
        {
            this.state = state;
            run = true;
            missed = 0;
            // Arms the first firing; the Timer created without a due time does not fire before
            // this.
            Next();
        }

        public long Offset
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

        public long Latency { get { return Thread.VolatileRead(ref _Latency); } }

        public void Next()
        {
            if (!run) return;

            DateTime nowUTC = DateTime.UtcNow;
            DateTime nowUTCWithOffset = nowUTC.AddTicks(Thread.VolatileRead(ref offset));
            // Example: a 100 ms period is 1,000,000 ticks. If now plus offset is 5,300,000 ticks,
            // targetPeriod is 5, target is 6,000,000, the stall is 700,000 ticks, and Latency
            // becomes 300,000.
            long targetPeriod = nowUTCWithOffset.Ticks / Period.Ticks;
            target = new DateTime(Period.Ticks * (targetPeriod + 1));
            TimeSpan stallTime = (target.Subtract(nowUTCWithOffset));
            Thread.VolatileWrite(ref _Latency, Period.Ticks - stallTime.Ticks);

            // The period argument keeps the timer firing every Period until Next re-arms it, but
            // those later firings count from this arming rather than being realigned.
            timer.Change(stallTime, Period);
        }

        public void Stop()
        {
            run = false;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public long Missed
        {
            get
            {
                long missedCpy = Thread.VolatileRead(ref missed);
                // Subtracting the value that was read, rather than writing zero, keeps increments
                // made between the read and the subtract.
                Interlocked.Add(ref missed, -missedCpy);

                return missedCpy;
            }
        }

        private void RTCCallBack(Object state)
        {
            if (run)
            {
                DateTime currTimeUTC;
                switch (correction)
                {
                    case EarlyFireCorrection.ReSchedule:
                        currTimeUTC = DateTime.UtcNow.AddTicks(Thread.VolatileRead(ref offset));
                        if (target > currTimeUTC)
                        {
                            timer.Change(target.Subtract(currTimeUTC), Period);
                            return;
                        }
                        break;
                    case EarlyFireCorrection.Spin:
                        // Busy-waits on the timer thread; the offset is read again on each pass,
                        // so a change while waiting moves the end point.
                        do
                        {
                            currTimeUTC = DateTime.UtcNow.AddTicks(Thread.VolatileRead(ref offset));
                        }
                        while (target > currTimeUTC);
                        break;
                }
                if (concurrent) // concurrent callbacks
                {
                    CallBack(this.state);
                }
                else // not concurrent, if we can't acquire exclusive lock, we are missing deadlines
                {
                    // TryEnter does not wait, so while the previous callback is still running this
                    // firing is dropped and counted.
                    if (Monitor.TryEnter(CallingBack))
                    {
                        try
                        {
                            CallBack(this.state);
                        }
                        finally
                        {
                            Monitor.Exit(CallingBack);
                        }
                    }
                    else
                    {
                        Interlocked.Increment(ref missed);
                    }
                }
            }
        }
    }
}
