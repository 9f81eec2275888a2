/*
 * Runs the built program as a child process through dotnet with all three standard streams
 * redirected. The tests drive it through standard input and check its output and exit code. The
 * first test puts a Pty in the rig's place so that the bytes on the port can be checked. The
 * second test feeds a bad argument and checks the error output.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace FHR.Tests
{
    public class ProgramTests
    {
        private static Process Start(string arguments)
        {
            // The program's path is taken from the assembly that holds FHSS.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", typeof(FHSS).Assembly.Location + " " + arguments);
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            return Process.Start(start);
        }

        [Fact]
        public void StartHopsTheRigAndFollowsItsPTTUntilQuit()
        {
            using (Pty pty = new Pty())
            using (Process fhr = Start("radio=cat port=" + pty.SlaveName + " baud=9600 ptt=PollStatus sequence=const base=14074000 period=200"))
            {
                // With a constant sequence, the first hop sends the same 10 bytes the CAT test
                // expects for this frequency.
                Assert.Equal(new byte[] { 0x01, 0x40, 0x74, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0xF7 }, pty.Read(10));
                Assert.Equal("hop 14074000", fhr.StandardOutput.ReadLine());
                // This is the same status byte the CAT test reads as transmitting, so the program
                // should report PTT on.
                pty.Write(0x80);
                Assert.Equal("PTT on", fhr.StandardOutput.ReadLine());
                // Any line other than "q" prints a status line, which should now show PTT held.
                fhr.StandardInput.WriteLine("status");
                Assert.Contains(" ptt True rx", fhr.StandardOutput.ReadLine());
                fhr.StandardInput.WriteLine("q");
                Assert.True(fhr.WaitForExit(10000));
                Assert.Equal(0, fhr.ExitCode);
            }
        }

        [Fact]
        public void UnknownHashFunctionPrintsTheErrorAndExits1()
        {
            // MD5 is not a HashFunction name. CreateSequence runs before CreateRadio, so setup
            // fails before /dev/null is opened as a port.
            using (Process fhr = Start("radio=civ port=/dev/null baud=9600 address=94 ptt=PollStatus sequence=hash base=14000000 hop=1000 channels=10 function=MD5 key=net1 period=500"))
            {
                string error = fhr.StandardError.ReadToEnd();
                Assert.True(fhr.WaitForExit(10000));
                Assert.Equal(1, fhr.ExitCode);
                // The error output holds the exception message from Enum.Parse, followed by the
                // usage line.
                Assert.StartsWith("Requested value 'MD5' was not found." + Environment.NewLine + "usage: ", error);
            }
        }
    }
}
