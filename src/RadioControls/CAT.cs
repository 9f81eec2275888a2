/*
 * Controls a radio over a serial port using fixed five-byte frames: up to four data bytes followed
 * by one command byte. SetFrequency encodes the frequency in tens of hertz as packed decimal, most
 * significant digit pair first. In polling mode it appends a second command frame to the same
 * write. PTT state comes either from a serial control line through the base class, or from bit 7
 * of the last byte of each received chunk.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace FHR.RadioControls
{
    class CAT : RadioControl
    {
        public CAT(string portName, int baudRate, TXDetectMethod txMethod, PTTCallback pttCallback)
            : base(txMethod, pttCallback)
        {
            port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.Two);
            port.Encoding = Encoding.GetEncoding("Latin1");
            port.DataReceived += RXHandler;

            if (txMethod != TXDetectMethod.PollStatus)
            {
                port.PinChanged += PTT_PinChanged;
            }

            port.RtsEnable = true;
            port.DtrEnable = true;

            port.Open();

            // Reads the chosen control line once, so PTTState is correct before the first
            // pin-change event arrives.
            PinsToPTT();
        }

        private byte[] FrameMessage(byte cmd, byte[] data)
        {
            byte[] cmdFrame = new byte[5];
            cmdFrame[0] = 0;
            cmdFrame[1] = 0;
            cmdFrame[2] = 0;
            cmdFrame[3] = 0;
            if (data != null)
            {
                // Only the first four data bytes are copied; null data leaves the four zero bytes
                // in place.
                Buffer.BlockCopy(data, 0, cmdFrame, 0, data.Length > 4 ? 4 : data.Length);
            }
            cmdFrame[4] = cmd;

            return cmdFrame;
        }

        private byte[] EncodeFrequency(ulong freqHz)
        {
            byte[] data = new byte[4];

            // Example: 14,074,000 Hz becomes 1,407,400 and is encoded as 0x01 0x40 0x74 0x00.
            freqHz /= 10;

            data[3] = BCD((byte)(freqHz % 100));
            data[2] = BCD((byte)(freqHz % 10000 / 100));
            data[1] = BCD((byte)(freqHz % 1000000 / 10000));
            data[0] = BCD((byte)(freqHz % 100000000 / 1000000));

            return data;
        }

        public override void SetFrequency(ulong freqHz)
        {
            byte[] data = EncodeFrequency(freqHz);

            byte[] frame;

            if (TXDMethod == TXDetectMethod.PollStatus)
            {
                byte[] freqFrame = FrameMessage(0x01, data);
                // A data-less 0xF7 frame is written in the same call as every frequency frame, so
                // polling happens once per hop.
                byte[] PTTFrame = FrameMessage(0xF7, null);

                frame = new byte[freqFrame.Length + PTTFrame.Length];
                Buffer.BlockCopy(freqFrame, 0, frame, 0, freqFrame.Length);
                Buffer.BlockCopy(PTTFrame, 0, frame, freqFrame.Length, PTTFrame.Length);
            }
            else
            {
                frame = FrameMessage(0x01, data);
            }

            TransmitMessage(frame);
        }

        protected override bool PTTTransition(byte[] data)
        {
            // Only the final byte of the chunk just read is inspected, and true is returned only
            // when the state changed, so the base handler calls back once per change.
            bool pttState = ((data[data.Length - 1] & 0x80) != 0);
            if (pttState != PTTState)
            {
                PTTState = pttState;
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
