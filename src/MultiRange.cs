/*
 * Describes a set of acceptable values as a list of inclusive ranges, with single values stored as
 * ranges whose two ends are equal. Constructors and the Add methods only append to the list.
 * Contains accepts a sample if any range holds it, so overlapping or duplicate entries change
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FHR
{
    class MultiRange<T> where T : IComparable
    {
        private class Range<TT> where TT : IComparable
        {
            TT low, high;
            public Range(TT low, TT high)
            {
                this.low = low;
                this.high = high;
            }
            public bool Contains(TT sample)
            {
                // Both ends count as inside: with low 3 and high 5, the samples 3, 4 and 5 all
                // pass.
                return sample.CompareTo(low) >= 0 && sample.CompareTo(high) <= 0;
            }
        }

        List<Range<T>> constraints;

        public MultiRange(T exact)
        {
            constraints = new List<Range<T>>();
            constraints.Add(new Range<T>(exact, exact));
        }

        public MultiRange(T low, T high)
        {
            constraints = new List<Range<T>>();
            constraints.Add(new Range<T>(low, high));
        }

        /// <summary>
        /// An empty array leaves no ranges, and Contains then returns false for every sample.
        /// </summary>
        public MultiRange(T[] exacts)
        {
            constraints = new List<Range<T>>();
            foreach (T e in exacts)
                constraints.Add(new Range<T>(e, e));
        }

        public void AddExact(T exact)
        {
            constraints.Add(new Range<T>(exact, exact));
        }

        public void AddRange(T low, T high)
        {
            constraints.Add(new Range<T>(low, high));
        }

        public void AddMultiExact(T[] exacts)
        {
            foreach (T e in exacts)
                AddExact(e);
        }

        public bool Contains(T sample)
        {
            foreach (Range<T> c in constraints)
                if (c.Contains(sample))
                    return true;
            return false;
        }
    }
}
