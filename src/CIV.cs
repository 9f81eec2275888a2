/*
 * Sends a frequency to a radio at a given bus address over a serial port that the constructor
 * opens and the object holds until Close. SetFrequency has EncodeFrequency turn the hertz value
 * into five BCD digit pairs, FrameMessage wraps them with the command byte between fixed leading
 * and trailing bytes, and TransmitMessage writes the frame.
 */
using System;
using System.IO.Ports;
using System.Text;
 
namespace FHR
{
    class CIV : IRadioControl
    {
        public delegate void RXUpdate(byte[] data);
        SerialPort port;
        byte deviceAddress;
 
        public CIV(string portName, int baudRate, byte deviceAddress)
        {
            // Eight data bits, no parity and one stop bit.
            port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            port.Encoding = Encoding.GetEncoding("Latin1"); // Set the encoding to preserve all byte values
            port.Open();
            // FrameMessage reads this address for every frame, so it must stay fixed for the
            // object's life.
            this.deviceAddress = deviceAddress;
 
            // Set up a callback to handle received data
            port.DataReceived += new SerialDataReceivedEventHandler(RXHandler);
        }
 
        public void Close()
        {
            port.Close();
            // Blocks the calling thread for 100 ms after the port closes.
            System.Threading.Thread.Sleep(100);
        }
 
        // Callback method to handle receive events
        private void RXHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            string receivedData = sp.ReadExisting();
            // Encode the received data to bytes using Latin1 encoding
            byte[] data = Encoding.GetEncoding("Latin1").GetBytes(receivedData);
        }
 
        private byte[] FrameMessage(byte[] cmd, byte[] data)
        {
            // The five extra bytes are the two 0xFE bytes, the address, 0xE0 and the closing 0xFD,
            // so one command byte and five data bytes make an 11-byte frame.
            byte[] msg = new byte[cmd.Length + data.Length + 5];
            msg[0] = 0xFE;
            msg[1] = 0xFE;
            msg[2] = deviceAddress;
            msg[3] = 0xE0;
            Buffer.BlockCopy(cmd, 0, msg, 4, cmd.Length);
            Buffer.BlockCopy(data, 0, msg, 4 + cmd.Length, data.Length);
            msg[4 + cmd.Length + data.Length] = 0xFD;
            return msg;
        }
 
        private byte BCD(byte binary)
        {
            if (binary > 99)
            {
                throw new ArgumentOutOfRangeException();
            }
 
            // Calculate the residue and the quotient
            byte res = (byte)(binary % 10);
            // For example, 25 gives quotient 2 and residue 5, which pack to 0x25.
            byte quo = (byte)(binary / 10);
 
            return (byte)((quo << 4) + res);
        }
 
        private byte[] EncodeFrequency(UInt64 freqHz)
        {
            byte[] freqBytes = new byte[5];
            // Pairs go least significant first at 1 Hz resolution, and digits above the tenth are
            // dropped. For example, 14,250,000 Hz encodes as 00 00 25 14 00.
            freqBytes[0] = BCD((byte)(freqHz % 100));
            freqBytes[1] = BCD((byte)(freqHz % 10000 / 100));
            freqBytes[2] = BCD((byte)(freqHz % 1000000 / 10000));
            freqBytes[3] = BCD((byte)(freqHz % 100000000 / 1000000));
            freqBytes[4] = BCD((byte)(freqHz % 10000000000 / 100000000));
            return freqBytes;
        }
 
        private void TransmitMessage(byte[] message)
        {
            port.Write(message, 0, message.Length);
        }
 
        public void SetFrequency(UInt64 freqHz)
        {
            byte[] frequency = EncodeFrequency(freqHz);
            // The full frame for 14,250,000 Hz is FE FE, the address, E0, 05, 00 00 25 14 00 and
            // FD.
            byte[] msg = FrameMessage(new byte[] { 0x05 }, frequency);
            TransmitMessage(msg);
        }
    }
}
