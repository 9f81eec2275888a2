/*
 * Declares a frequency-hopping sequence: indexed lookup, a settable position and offset, stepping,
 * and length.
 */
using System;

namespace FHR.Sequences
{
    interface ISpreadSequence
    {
        ulong this[ulong i]
        {
            get;
        }

        ulong Index
        {
            get;
            set;
        }

        ulong Offset
        {
            get;
            set;
        }

        ulong Next();

        ulong Length
        {
            get;
        }
    }
}
