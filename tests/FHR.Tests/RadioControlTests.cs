/*
 * Tests each rig control with a Pty as its serial port and the test playing the rig. The PTT
 * callback pushes each state into a queue, and NextPTT waits up to 10 seconds for the next one.
 * WithRig closes the rig even when a step throws, and disposes the Pty afterwards. The tests cover
 * CAT status polling and RXBytes draining, CI-V's one-frame-at-a-time exchange, Kenwood IF replies
 * split across writes, and the pin methods' state at open and on change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FHR.RadioControls;
using Xunit;

namespace FHR.Tests
{
    public class RadioControlTests
    {
        private readonly ConcurrentQueue<bool> pttChanges = new ConcurrentQueue<bool>();

        private void PTT(bool ptt)
        {
            pttChanges.Enqueue(ptt);
        }

        private bool NextPTT()
        {
            bool ptt = false;
            // The lambda dequeues into ptt, so the value is set by the time Until returns.
            FHSSTests.Until(() => pttChanges.TryDequeue(out ptt));
            return ptt;
        }

        private static void WithRig(Func<string, RadioControl> open, Action<Pty, RadioControl> steps)
        {
            using (Pty pty = new Pty())
            {
                RadioControl radio = open(pty.SlaveName);
                try
                {
                    steps(pty, radio);
                }
                finally
                {
                    // The rig is closed while the Pty is still open, since the using block
                    // disposes it only afterwards.
                    radio.Close();
                }
            }
        }

        [Fact]
        public void CATSetsFrequencyPollsStatusAndHandsOnWhatArrived()
        {
            WithRig(port => new CAT(port, 9600, RadioControl.TXDetectMethod.PollStatus, PTT), (pty, radio) =>
            {
                radio.SetFrequency(14074000);
                Assert.Equal(new byte[] { 0x01, 0x40, 0x74, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0xF7 }, pty.Read(10));
                // Each status byte written back leads to one PTT callback: 0x80 gives true and
                // 0x00 gives false.
                pty.Write(0x80);
                Assert.True(NextPTT());
                pty.Write(0x00);
                Assert.False(NextPTT());

                List<byte> received = new List<byte>();
                // RXBytes can hand the two status bytes back over several reads, so they are
                // gathered until both are in.
                FHSSTests.Until(() =>
                {
                    received.AddRange(radio.RXBytes);
                    return received.Count >= 2;
                });
                Assert.Equal(new byte[] { 0x80, 0x00 }, received);
                // An empty read right after shows that reading RXBytes takes the bytes it returns.
                Assert.Empty(radio.RXBytes);
            });
        }

        [Fact]
        public void CIVHoldsFramesBackUntilEchoAndAcknowledgeThenPollsPTT()
        {
            WithRig(port => new CIV(port, 9600, 0x94, RadioControl.TXDetectMethod.PollStatus, PTT), (pty, radio) =>
            {
                byte[] first = new byte[] { 0xFE, 0xFE, 0x94, 0xE0, 0x05, 0x00, 0x40, 0x07, 0x14, 0x00, 0xFD };
                byte[] second = new byte[] { 0xFE, 0xFE, 0x94, 0xE0, 0x05, 0x00, 0x50, 0x07, 0x14, 0x00, 0xFD };
                byte[] acknowledge = new byte[] { 0xFE, 0xFE, 0xE0, 0x94, 0xFB, 0xFD };
                byte[] query = new byte[] { 0xFE, 0xFE, 0x94, 0xE0, 0x1C, 0x00, 0xFD };
                radio.SetFrequency(14074000);
                radio.SetFrequency(14075000);
                // Both frequencies were requested, but only the first frame is sent.
                Assert.Equal(first, pty.Read(11));
                // The second frame is still held while the first is unanswered, so nothing arrives
                // within 300 ms.
                Assert.Empty(pty.Read(1, 300));
                pty.Write(first);
                // The rig's echo of the first frame alone does not release the second.
                Assert.Empty(pty.Read(1, 300));
                pty.Write(acknowledge);
                // After the echo and the acknowledgement, the next queued frame goes out.
                Assert.Equal(second, pty.Read(11));
                pty.Write(second);
                pty.Write(acknowledge);
                // Once the last frequency frame is echoed and acknowledged, polling begins with
                // the query frame.
                Assert.Equal(query, pty.Read(7));
                pty.Write(query);
                // After echoing the query, the test sends a reply to it that ends in 0x01 before
                // 0xFD, which must be read as transmitting.
                pty.Write(0xFE, 0xFE, 0xE0, 0x94, 0x1C, 0x00, 0x01, 0xFD);
                Assert.True(NextPTT());
            });
        }

        [Fact]
        public void KenwoodQueriesStatusAndReadsPTTFromSplitIFFrames()
        {
            WithRig(port => new Kenwood(port, 9600, RadioControl.TXDetectMethod.PollStatus, PTT), (pty, radio) =>
            {
                radio.SetFrequency(14074000);
                // A frequency set is followed at once by an IF query, giving 17 ASCII bytes in
                // all.
                Assert.Equal("FA00014074000;IF;", Encoding.ASCII.GetString(pty.Read(17)));
                pty.Write(Encoding.ASCII.GetBytes("IF000140740000000+00000"));
                System.Threading.Thread.Sleep(100);
                // The IF reply is split across two writes 100 ms apart. PTT is reported only once
                // the closing ';' arrives.
                pty.Write(Encoding.ASCII.GetBytes("00000110000000;"));
                Assert.True(NextPTT());
                // This frame differs from the joined one above in a single digit, and that digit
                // flips the state to false.
                pty.Write(Encoding.ASCII.GetBytes("IF000140740000000+0000000000010000000;"));
                Assert.False(NextPTT());
            });
        }

        [Theory]
        [InlineData("CTSon", "0x20", "0")]
        [InlineData("DSRoff", "0", "0x100")]
        public void PinMethodReadsTheLineAtOpenAndOnChange(string method, string transmitting, string receiving)
        {
            // RIG_LINES names a file that the test writes line states into. The values for each
            // method come from the InlineData above.
            string lines = Environment.GetEnvironmentVariable("RIG_LINES");
            File.WriteAllText(lines, transmitting);
            WithRig(port => new CAT(port, 9600, Enum.Parse<RadioControl.TXDetectMethod>(method), PTT), (pty, radio) =>
            {
                // The state is already right at open, with no callback raised, as Program relies
                // on.
                Assert.True(radio.PTTState);
                File.WriteAllText(lines, receiving);
                // Changing the file raises a callback, and PTTState then agrees with it.
                Assert.False(NextPTT());
                Assert.False(radio.PTTState);
            });
        }
    }
}
