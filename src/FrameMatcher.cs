/*
 * Recognises a fixed-length frame in a stream of samples, where each pattern position accepts its
 * own set of values. Match scans one chunk and fills a buffer as positions match. The position
 * reached carries over between calls, so a frame split across chunks still completes. On the last
 * position the callback gets the buffer and the scan stops.
 */
using System;
using System.Linq;

namespace FHR
{
    class FrameMatcher<T> where T : IComparable
    {        
        MultiRange<T>[] reference;
        T[] buffer;
        int offset;

        public delegate void FrameMatcherCallback(T[] frame);
        FrameMatcherCallback callback;
        
        public FrameMatcher(MultiRange<T>[] pattern, FrameMatcherCallback callback)
        {
            if (pattern == null || pattern.Length == 0)
                throw new ArgumentNullException("Supply a non-null non-empty pattern array");

            this.reference = pattern;
            this.callback = callback;
            this.buffer = new T[pattern.Length];
        }

        /// <summary>
        /// Returns true at the first completed frame, with index just past its last sample;
        /// otherwise index is data.Length.
        /// </summary>
        public bool Match(T[] data, out int index)
        {
            for (int i = 0; i < data.Length; i++)
            {
                T sample = data[i];
                // On a mismatch the offset resets to 0 and the current sample is tested again as
                // the first element of a new frame.
                if (reference[offset].Contains(sample))
                {
                    buffer[offset] = sample;
                    if (offset == reference.Length - 1)
                    {
                        if (callback != null)
                            callback(buffer);
                        index = i + 1;
                        return true;
                    }
                    else
                        offset++;
                }
                else if (offset != 0)
                {
                    offset = 0;
                    i--;
                }
            }

            index = data.Length;
            return false;
        }
    }
}
