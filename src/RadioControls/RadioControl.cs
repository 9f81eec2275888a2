/*
 * Shared base for serial-port radio controllers. It owns the SerialPort, buffers every received
 * byte for RXBytes, converts numbers to packed decimal, and tracks PTT state. PTT comes either
 * from a modem control line (CTS, DSR or CD, active when held or when not held, per
 * TXDetectMethod), or in PollStatus mode from the subclass parsing received data. Reads, writes
 * and Close all lock the port object, so they do not interleave. Subclasses create and open the
 * port, then call PinsToPTT to take the initial line state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Threading;

namespace FHR.RadioControls
{
    abstract class RadioControl : IRadioControl
    {
        public delegate void PTTCallback(bool ptt);
        public delegate void RXUpdate(byte[] data);

        protected SerialPort port;
        /// <summary>
        /// Received bytes in arrival order, held until RXBytes drains them; every access locks on
        /// this queue.
        /// </summary>
        protected Queue<byte> protocolData;
        /// <summary>
        /// PollStatus relies on data from the radio. Each other pair names a control line, and
        /// whether PTT is active when that line is held (on) or not held (off).
        /// </summary>
        public enum TXDetectMethod
        {
            PollStatus,
            CTSon,
            CTSoff,
            DSRon,
            DSRoff,
            CDon,
            CDoff
        }
        protected TXDetectMethod TXDMethod;

        protected PTTCallback _PTTCallback;
        /// <summary>
        /// 1 while transmitting, 0 otherwise; a byte so it can be used with Thread.VolatileRead and
        /// VolatileWrite.
        /// </summary>
        protected byte _PTTState;

        public abstract void SetFrequency(ulong freqHz);

        protected abstract bool PTTTransition(byte[] data);

        protected RadioControl(TXDetectMethod txMethod, PTTCallback pttCallback)
        {
            protocolData = new Queue<byte>();

            TXDMethod = txMethod;
            _PTTCallback = pttCallback;
        }

        protected virtual void RXHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;

            string bufferAsString;
            Monitor.Enter(port);
            try
            {
                if (port.IsOpen)
                {
                    bufferAsString = port.ReadExisting();
                }
                else
                {
                    return;
                }
            }
            finally
            {
                Monitor.Exit(port);
            }

            // Latin-1 maps each character to one byte, so this recovers the raw bytes that were
            // read.
            byte[] data = Encoding.GetEncoding("Latin1").GetBytes(bufferAsString);

            // The subclass decides from this chunk whether PTT changed; the callback runs only in
            // that case.
            if (PTTTransition(data))
            {
                _PTTCallback(PTTState);
            }

            Monitor.Enter(protocolData);
            try
            {
                for (int i = 0; i < data.Length; i++)
                {
                    protocolData.Enqueue(data[i]);
                }
            }
            finally
            {
                Monitor.Exit(protocolData);
            }
        }

        public virtual byte[] RXBytes
        {
            get
            {
                Monitor.Enter(protocolData);
                try
                {
                    // Drains the whole buffer under the lock; an empty buffer gives an empty
                    // array.
                    byte[] data = new byte[protocolData.Count];
                    int i = 0;
                    while (protocolData.Count > 0)
                    {
                        data[i] = protocolData.Dequeue();
                        i++;
                    }
                    return data;
                }
                finally
                {
                    Monitor.Exit(protocolData);
                }
            }
        }

        protected virtual byte BCD(byte binary)
        {
            // Each byte holds two decimal digits, so values above 99 cannot be encoded.
            if (binary > 99)
            {
                throw new ArgumentOutOfRangeException();
            }

            byte ones = (byte)(binary % 10);
            byte tens = (byte)(binary / 10);

            // Example: 47 gives tens 4 and ones 7, returning 0x47.
            return (byte)(tens << 4 | ones);
        }

        protected virtual void TransmitMessage(byte[] message)
        {
            Monitor.Enter(port);
            try
            {
                // A write to a closed port is skipped without error.
                if (port.IsOpen)
                {
                    port.Write(message, 0, message.Length);
                }
            }
            finally
            {
                Monitor.Exit(port);
            }
        }

        public virtual void Close()
        {
            Monitor.Enter(port);
            try
            {
                port.Close();
            }
            finally
            {
                Monitor.Exit(port);
            }
            Thread.Sleep(100); // wait for things to settle
        }

        public bool PTTState { get { return (Thread.VolatileRead(ref _PTTState) == 1); } protected set { Thread.VolatileWrite(ref _PTTState, value ? (byte)1 : (byte)0); } }

        protected virtual bool TranslatePinState(bool pin, TXDetectMethod positive, TXDetectMethod negative, ref bool state)
        {
            // Returns false and leaves state unchanged when the configured method does not use
            // this line.
            if ((TXDMethod != positive) && (TXDMethod != negative))
            {
                return false;
            }
            else
            {
                // Example: for CTSoff with CTS not held, pin is false and TXDMethod == positive is
                // false, so state is true (transmitting).
                state = (pin == (TXDMethod == positive));
                return true;
            }
        }

        protected virtual void PinsToPTT()
        {
            bool state = false;
            switch (TXDMethod)
            {
                case TXDetectMethod.CTSon:
                case TXDetectMethod.CTSoff:
                    TranslatePinState(port.CtsHolding, TXDetectMethod.CTSon, TXDetectMethod.CTSoff, ref state);
                    break;
                case TXDetectMethod.DSRon:
                case TXDetectMethod.DSRoff:
                    TranslatePinState(port.DsrHolding, TXDetectMethod.DSRon, TXDetectMethod.DSRoff, ref state);
                    break;
                case TXDetectMethod.CDon:
                case TXDetectMethod.CDoff:
                    TranslatePinState(port.CDHolding, TXDetectMethod.CDon, TXDetectMethod.CDoff, ref state);
                    break;
                default:
                    // PollStatus uses no line, so PTTState is left as it is.
                    return;
            }

            // Sets the initial state without calling the PTT callback.
            Thread.VolatileWrite(ref _PTTState, state ? (byte)1 : (byte)0);
        }

        protected virtual void PTT_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;
            bool pttPinState = false;
            switch (e.EventType)
            {
                case SerialPinChange.CtsChanged:
                    if (!TranslatePinState(port.CtsHolding, TXDetectMethod.CTSon, TXDetectMethod.CTSoff, ref pttPinState))
                    {
                        return;
                    }
                    break;
                case SerialPinChange.DsrChanged:
                    if (!TranslatePinState(port.DsrHolding, TXDetectMethod.DSRon, TXDetectMethod.DSRoff, ref pttPinState))
                    {
                        return;
                    }
                    break;
                case SerialPinChange.CDChanged:
                    if (!TranslatePinState(port.CDHolding, TXDetectMethod.CDon, TXDetectMethod.CDoff, ref pttPinState))
                    {
                        return;
                    }
                    break;
                default:
                    return;
            }

            // The callback fires only on a real change; events for lines not in use have already
            // returned above.
            if (PTTState != pttPinState)
            {
                Thread.VolatileWrite(ref _PTTState, pttPinState ? (byte)1 : (byte)0);

                _PTTCallback(pttPinState);
            }
        }
    }
}
