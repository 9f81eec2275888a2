/*
 * Controls a radio over a serial port using frames that start with FE FE, carry the device address
 * and E0, a command and its data, and end with FD. Each request queues two matchers: one built
 * from the exact bytes sent, then one for the expected reply. Only one exchange is outstanding at
 * a time; the next queued message is written once the current reply matcher succeeds. Received
 * bytes are also kept in protocolData for RXBytes. In polling mode, the reply matcher of each
 * frequency change carries PTTQueryCallback, which queues a PTT status query whose reply updates
 * PTTState.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace FHR.RadioControls
{
    class CIV : RadioControl
    {
        private byte deviceAddress;
        /// <summary>
        /// Expected reply to the 1C 00 query: byte 6 may be 00 or 01, and CIVPTTTransition reads it
        /// as the PTT state.
        /// </summary>
        private MultiRange<byte>[] responsePTT;
        /// <summary>
        /// Byte 4 may be FA or FB, so a failure reply also completes the exchange and lets the
        /// queue advance.
        /// </summary>
        private MultiRange<byte>[] responseSuccessFail;
        /// <summary>
        /// Guards TXQ, RXQ and CurrentRX together, since moving to the next exchange touches all
        /// three.
        /// </summary>
        private Object TRXQLock;
        /// <summary>
        /// Messages waiting to be written, each matching one pair of matchers already queued in
        /// RXQ.
        /// </summary>
        private Queue<byte[]> TXQ;
        /// <summary>
        /// Matchers are held in pairs, the sent-bytes matcher then the reply matcher. While
        /// CurrentRX is a sent-bytes matcher the count is odd; while it is a reply matcher the
        /// count is even.
        /// </summary>
        private Queue<FrameMatcher<byte>> RXQ;
        /// <summary>
        /// The matcher that receives incoming bytes; null means no exchange is in progress.
        /// </summary>
        FrameMatcher<byte> CurrentRX;

        public CIV(string portName, int baudRate, byte deviceAddress, TXDetectMethod txMethod, PTTCallback pttCallback)
            : base(txMethod, pttCallback)
        {
            this.deviceAddress = deviceAddress;

            responsePTT = new MultiRange<byte>[] { new MultiRange<byte>(0xFE), new MultiRange<byte>(0xFE), new MultiRange<byte>(0xE0), new MultiRange<byte>(deviceAddress), new MultiRange<byte>(0x1C), new MultiRange<byte>(0x00), new MultiRange<byte>(0x00, 0x01), new MultiRange<byte>(0xFD) };
            responseSuccessFail = new MultiRange<byte>[] { new MultiRange<byte>(0xFE), new MultiRange<byte>(0xFE), new MultiRange<byte>(0xE0), new MultiRange<byte>(deviceAddress), new MultiRange<byte>(0xFA, 0xFB), new MultiRange<byte>(0xFD) };

            TXQ = new Queue<byte[]>();
            RXQ = new Queue<FrameMatcher<byte>>();
            TRXQLock = new Object();

            port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            port.Encoding = Encoding.GetEncoding("Latin1");
            port.DataReceived += RXHandler;

            if (txMethod != TXDetectMethod.PollStatus)
            {
                port.PinChanged += PTT_PinChanged;
            }

            port.RtsEnable = true;
            port.DtrEnable = true;

            port.Open();

            PinsToPTT();
        }

        private MultiRange<T>[] ArrayToMultiRangeExacts<T>(T[] exacts) where T : IComparable
        {
            MultiRange<T>[] toMatch = new MultiRange<T>[exacts.Length];
            for (int i = 0; i < exacts.Length; i++)
            {
                toMatch[i] = new MultiRange<T>(exacts[i]);
            }
            return toMatch;
        }

        protected override void RXHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort port = (SerialPort)sender;

            string bufferAsString;
            // Locking the port serialises this read with writes and with Close.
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

            // Latin-1 maps each character back to a single byte, recovering the raw bytes.
            byte[] data = Encoding.GetEncoding("Latin1").GetBytes(bufferAsString);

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

            Monitor.Enter(TRXQLock);
            try
            {
                int consumed;
                // With no exchange in progress, received bytes are only buffered, not matched.
                if (CurrentRX != null)
                {
                    // Match reports how many bytes it used; after a completed match, any bytes
                    // left over are passed to the next matcher.
                    while (CurrentRX.Match(data, out consumed))
                    {
                        do
                        {
                            // Nothing is queued, so the chain goes idle and the next
                            // TransmitMessage writes at once.
                            if (RXQ.Count == 0)
                            {
                                CurrentRX = null;
                                return;
                            }
                            else if (RXQ.Count % 2 == 0)
                            {
                                // An even count means a reply matcher has just matched, so the
                                // next exchange begins. Its sent-bytes matcher becomes current and
                                // its message is written; leftover bytes in this chunk are not
                                // matched against it.
                                CurrentRX = RXQ.Dequeue();
                                TransmitMessage(TXQ.Dequeue());
                                return;
                            }
                            // An odd count means the sent-bytes matcher matched, so the reply
                            // matcher of the same exchange takes over; the loop passes over null
                            // entries.
                            CurrentRX = RXQ.Dequeue();
                        }
                        while (CurrentRX == null);

                        if (consumed == data.Length)
                        {
                            break;
                        }
                        else
                        {
                            // Drops the consumed bytes, so the next matcher sees only what follows
                            // the completed frame.
                            byte[] stepped = new byte[data.Length - consumed];
                            Array.Copy(data, consumed, stepped, 0, stepped.Length);
                            data = stepped;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(TRXQLock);
            }
        }

        private void TransmitMessage(byte[] message, FrameMatcher<byte> response)
        {
            Monitor.Enter(TRXQLock);
            try
            {
                // The first matcher of each pair expects the message's own bytes and has no
                // callback.
                RXQ.Enqueue(new FrameMatcher<byte>(ArrayToMultiRangeExacts<byte>(message), null));
                RXQ.Enqueue(response);
                // No current matcher and exactly two queued means this is the only pending
                // exchange, so it is written immediately; otherwise RXHandler writes it once
                // earlier exchanges complete.
                if (CurrentRX == null && RXQ.Count == 2)
                {
                    CurrentRX = RXQ.Dequeue();
                    // Calls the base one-argument overload, which writes to the port while
                    // TRXQLock is still held.
                    TransmitMessage(message);
                }
                else
                {
                    TXQ.Enqueue(message);
                }
            }
            finally
            {
                Monitor.Exit(TRXQLock);
            }
        }

        private byte[] FrameMessage(byte[] cmd, byte[] data)
        {
            // Five fixed bytes surround the command and data: two FE bytes, the device address,
            // E0, and the closing FD.
            byte[] completeFrame = new byte[cmd.Length + data.Length + 5];
            completeFrame[0] = 0xFE;
            completeFrame[1] = 0xFE;
            completeFrame[2] = deviceAddress;
            completeFrame[3] = 0xE0;
            Buffer.BlockCopy(cmd, 0, completeFrame, 4, cmd.Length);
            Buffer.BlockCopy(data, 0, completeFrame, 4 + cmd.Length, data.Length);
            completeFrame[4 + cmd.Length + data.Length] = 0xFD;

            return completeFrame;
        }

        private byte[] EncodeFrequency(ulong freqHz)
        {
            byte[] data = new byte[5];

            // Least significant digit pair first; example: 14,074,000 Hz gives 0x00 0x40 0x07 0x14
            // 0x00.
            data[0] = BCD((byte)(freqHz % 100));
            data[1] = BCD((byte)(freqHz % 10000 / 100));
            data[2] = BCD((byte)(freqHz % 1000000 / 10000));
            data[3] = BCD((byte)(freqHz % 100000000 / 1000000));
            data[4] = BCD((byte)(freqHz % 10000000000 / 100000000));

            return data;
        }

        public override void SetFrequency(ulong freqHz)
        {
            byte[] data = EncodeFrequency(freqHz);

            byte[] frame = FrameMessage(new byte[] { 0x05 }, data);

            TransmitMessage(frame, new FrameMatcher<byte>(responseSuccessFail, TXDMethod == TXDetectMethod.PollStatus ? new FrameMatcher<byte>.FrameMatcherCallback(PTTQueryCallback) : null));
        }

        private void PTTQueryCallback(object state)
        {
            byte[] cmd = new byte[] { 0x1C, 0x00 };
            byte[] frame = FrameMessage(cmd, new byte[0]);

            // The query carries no data; its reply is matched against responsePTT and passed to
            // CIVPTTTransition.
            TransmitMessage(frame, new FrameMatcher<byte>(responsePTT, CIVPTTTransition));
        }

        protected override bool PTTTransition(byte[] data)
        {
            // CIV overrides RXHandler and never calls this; PTT updates arrive through
            // CIVPTTTransition.
            return false; // this is done via callback
        }

        private void CIVPTTTransition(byte[] frame)
        {
            // Index 6 is the byte that responsePTT allows to be 00 or 01.
            bool pttState = frame[6] == 0x01;
            if (pttState != PTTState)
            {
                PTTState = pttState;
                // The callback runs only when the state changes.
                _PTTCallback(pttState);
            }
        }
    }
}
