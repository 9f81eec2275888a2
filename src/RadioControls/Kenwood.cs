/*
 * Controls a radio over a serial port with ASCII commands that end in ";" and tracks its PTT state
 * from status replies. The constructor opens the port and wires its events. SetFrequency sends an
 * FA command with an eleven-digit frequency and, in poll mode, appends an IF query. PTTTransition
 * runs received bytes through a frame matcher built from responsePTT. Each complete frame's
 * callback stores the PTT digit in NewPTT, and the method reports whether that changed PTTState.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace FHR.RadioControls
{
    class Kenwood : RadioControl
    {
        // Matchers used to detect respose framing and PTT state
        MultiRange<byte>[] responsePTT = new MultiRange<byte>[]{
            new MultiRange<byte>(Encoding.ASCII.GetBytes("I")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("F")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("+")[0],Encoding.ASCII.GetBytes("-")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("1")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("1")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes(" ")[0],Encoding.ASCII.GetBytes("2")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("1")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("1")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("3")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("6")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("3")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("3")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("9")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes("0")[0],Encoding.ASCII.GetBytes("3")[0]),
            new MultiRange<byte>(Encoding.ASCII.GetBytes(";")[0])
        };
        /// <summary>
        /// Matches responsePTT, a 38-byte frame that starts with "IF", ends with ";", and accepts
        /// only "0" or "1" at position 28. Progress on a partial frame carries over between
        /// PTTTransition calls. The matcher is replaced after each complete frame so that the next
        /// search starts at the first pattern position.
        /// </summary>
        FrameMatcher<byte> responseMatcher;

        /// <summary>
        /// PTT value from the most recent complete status frame; it keeps its old value when a
        /// chunk holds no complete frame.
        /// </summary>
        bool NewPTT;

        public Kenwood(
            string portName, 
            int baudRate,
            RadioControl.TXDetectMethod txMethod,
            PTTCallback pttCallback)
            : base(txMethod, pttCallback)
        {
            responseMatcher = new FrameMatcher<byte>(responsePTT, new FrameMatcher<byte>.FrameMatcherCallback(this.PTTFrameMatcherCallback));

            // Two stop bits at 4800 baud or below and one above, with 8 data bits and no parity.
            port = new SerialPort(
                portName,
                baudRate,
                Parity.None,
                8, 
                ((baudRate <= 4800) ? StopBits.Two : StopBits.One));

            port.Encoding = Encoding.GetEncoding("Latin1");

            port.DataReceived += this.RXHandler;
            // In poll mode no pin-change handler is attached, and PTT state is read from the IF
            // replies that SetFrequency requests.
            if (txMethod != RadioControl.TXDetectMethod.PollStatus)
            {
                port.PinChanged += this.PTT_PinChanged;
            }

            //Open the RS232 port
            port.RtsEnable = true;
            port.DtrEnable = true;
            port.Open();

            PinsToPTT();
        }

        /// <summary>
        /// Lays out command bytes, then data bytes, then ";". "FA" with eleven digits gives a
        /// 14-byte frame, and "IF" with no data gives the 3-byte "IF;".
        /// </summary>
        private byte[] FrameMessage(byte[] cmd, byte[] data)
        {
            byte[] frame = new byte[cmd.Length + data.Length + 1];
            Buffer.BlockCopy(cmd, 0, frame, 0, cmd.Length);
            Buffer.BlockCopy(data, 0, frame, cmd.Length, data.Length);
            frame[cmd.Length+data.Length] = Encoding.ASCII.GetBytes(";")[0];
            return frame;
        }

        /// <summary>
        /// Writes freqHz as eleven ASCII decimal digits, most significant first and zero-padded.
        /// Each pass takes (freqHz % div) / mul, which is the digit at that power of ten. For
        /// 14074000, pass 0 puts 0 in the last byte, pass 4 gives 7, and the result reads
        /// "00014074000". Values of 10^11 Hz or more keep only their low eleven digits.
        /// </summary>
        private byte[] EncodeFrequency(ulong freqHz)
        {
            byte[] freq = new byte[11];
            ulong div = 10;
            ulong mul = 1;
            for (int i=0;i<freq.Length;i++)
            {
                freq[freq.Length - 1 - i] = (byte)(Encoding.ASCII.GetBytes("0")[0] + (freqHz % div) / mul);
                div *= 10;
                mul *= 10;
            }
            return freq;
        }

        public override void SetFrequency(ulong freqHz)
        {
            byte[] freq = EncodeFrequency(freqHz);
            byte[] buffer;

            // When polling, an "IF;" query follows every retune, so the rig sends a status frame
            // that updates PTT on each hop.
            if (TXDMethod == TXDetectMethod.PollStatus)
            {
                byte[] setFreqAcc = FrameMessage(Encoding.ASCII.GetBytes("FA"), freq);
                byte[] readStatus = FrameMessage(Encoding.ASCII.GetBytes("IF"), new byte[0]);
                // Both commands go out in one buffer, "FA...;IF;", which is 17 bytes for an
                // eleven-digit frequency.
                buffer = new byte[setFreqAcc.Length + readStatus.Length];
                Buffer.BlockCopy(setFreqAcc, 0, buffer, 0, setFreqAcc.Length);
                Buffer.BlockCopy(readStatus, 0, buffer, setFreqAcc.Length, readStatus.Length);
            }
            else
            {
                buffer = FrameMessage(Encoding.ASCII.GetBytes("FA"), freq);
            }

            TransmitMessage(buffer);
        }

        private void PTTFrameMatcherCallback(byte[] fullFrame)
        {
            // Index 28 is the pattern position limited to "0" or "1", and a "1" sets NewPTT true.
            // fullFrame is the matcher's own buffer, so it is read here before any later match can
            // overwrite it.
            NewPTT = (fullFrame[28] == Encoding.ASCII.GetBytes("1")[0]);
        }

        protected override bool PTTTransition(byte[] data)
        {
            int consumed;
            byte[] resid = data;
            // Each pass handles one complete frame, so when several frames arrive in one chunk the
            // last one decides NewPTT. A trailing partial frame stays recorded in the new matcher
            // for the next call. An empty remainder ends the loop because Match finds nothing in
            // no data.
            while (responseMatcher.Match(resid, out consumed))
            {
                responseMatcher = new FrameMatcher<byte>(responsePTT, new FrameMatcher<byte>.FrameMatcherCallback(this.PTTFrameMatcherCallback));
                // consumed counts the bytes through the end of the frame. Bytes after that are
                // matched again from position zero.
                byte[] next = new byte[resid.Length - consumed];
                Array.Copy(resid, consumed, next, 0, next.Length);
                resid = next;
            }

            // Returns true only when NewPTT differs from PTTState, after storing it; a chunk
            // without a complete frame leaves NewPTT as it was.
            if (NewPTT != PTTState)
            {
                PTTState = NewPTT;
                return true;
            }
            return false;
        }
    }
}
