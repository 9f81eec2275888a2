/*
 * Sends a radio a new frequency over a serial port that the constructor opens and the object holds
 * until Close. SetFrequency has EncodeFrequency pack the hertz value into BCD digit pairs through
 * BCD, FrameMessage appends the command byte, and TransmitMessage writes the frame.
 */
using System;
using System.IO.Ports;
using System.Text;
 
namespace FHR
{
    class CAT : IRadioControl
    {
        public delegate void RXUpdate(byte[] data);
        SerialPort port;
 
        public CAT(string portName, int baudRate)
        {
            // Eight data bits, no parity and two stop bits; the radio must use the same settings
            // and baud rate.
            port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.Two);
            port.Encoding = Encoding.GetEncoding("Latin1"); // Set the encoding to preserve all byte values
            port.Open();
 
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
 
        private byte[] FrameMessage(byte cmd, byte[] data)
        {
            // The command byte goes last, after the data, so a four-byte frequency gives a
            // five-byte frame.
            byte[] msg = new byte[1 + data.Length];
            Buffer.BlockCopy(data, 0, msg, 0, data.Length);
            msg[data.Length] = cmd;
            return msg;
        }
 
        private byte BCD(byte binary)
        {
            // One byte holds at most two decimal digits, so values above 99 have no encoding.
            if (binary > 99)
            {
                throw new ArgumentOutOfRangeException();
            }
 
            // Calculate the residue and the quotient
            byte res = (byte)(binary % 10);
            byte quo = (byte)(binary / 10);
 
            // Tens go in the high nibble and units in the low one, so 42 becomes 0x42.
            return (byte)((quo << 4) + res);
        }
 
        private byte[] EncodeFrequency(UInt64 freqHz)
        {
            byte[] freqHzHex = new byte[4];
            // Drops the units digit, so the frequency goes out in 10 Hz steps and digits above the
            // eighth are lost. For example, 14,250,000 Hz becomes 1,425,000 and encodes most
            // significant pair first as 01 42 50 00; each modulo keeps a pair within 0..99, so BCD
            // never throws.
            freqHz /= 10;
            freqHzHex[3] = BCD((byte)(freqHz % 100));
            freqHzHex[2] = BCD((byte)(freqHz % 10000/100));
            freqHzHex[1] = BCD((byte)(freqHz % 1000000 / 10000));
            freqHzHex[0] = BCD((byte)(freqHz % 100000000/1000000));
            return freqHzHex;
        }
 
        private void TransmitMessage(byte[] message)
        {
            port.Write(message, 0, message.Length);
        }
 
        public void SetFrequency(UInt64 freqHz)
        {
            byte[] frequency = EncodeFrequency(freqHz);
            byte[] msg = FrameMessage(0x01, frequency);
            TransmitMessage(msg);
        }
    }
}
