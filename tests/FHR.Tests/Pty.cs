/*
 * Drives a pseudo-terminal through libc. posix_openpt opens the master end, and grantpt and
 * unlockpt then make the slave openable. ptsname returns the slave's path, which the rig control
 * opens. Read polls the non-blocking master until it has count bytes or the deadline passes. Write
 * sends bytes in one call. Dispose closes only the master.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace FHR.Tests
{
    /// <summary>
    /// A pseudo-terminal whose slave a rig control opens as its port; the test reads and writes
    /// the master end in the rig's place.
    /// </summary>
    sealed class Pty : IDisposable
    {
        [DllImport("libc")]
        private static extern int posix_openpt(int flags);
        [DllImport("libc")]
        private static extern int grantpt(int fd);
        [DllImport("libc")]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// O_NOCTTY keeps the terminal from becoming the test process's controlling terminal.
        /// O_NONBLOCK makes read return at once when nothing has arrived, which lets Read keep to
        /// its deadline.
        /// </summary>
        private const int O_RDWR = 0x2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        private int master;

        public string SlaveName { get; private set; }

        public Pty()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            // By POSIX, the slave cannot be opened until grantpt and then unlockpt have run on the
            // master.
            grantpt(master);
            unlockpt(master);
            // ptsname returns a native string, which is copied into a managed one here.
            SlaveName = Marshal.PtrToStringAnsi(ptsname(master));
        }

        /// <summary>
        /// Up to count bytes, as many as arrive within the time given.
        /// </summary>
        public byte[] Read(int count, int timeoutMs = 5000)
        {
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[count];
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (received.Count < count && DateTime.UtcNow < deadline)
            {
                // Only the bytes still missing are requested, so the result never exceeds count.
                long n = (long)read(master, buffer, (IntPtr)(count - received.Count));
                // A result of zero or less, including the failure a non-blocking read gives when
                // the master is empty, leads to a 5 ms sleep and another try.
                if (n > 0)
                {
                    received.AddRange(new ArraySegment<byte>(buffer, 0, (int)n));
                }
                else
                {
                    Thread.Sleep(5);
                }
            }
            // The result can be shorter than count, or empty. Tests use Read(1, 300) returning
            // nothing to show that the port stayed silent.
            return received.ToArray();
        }

        public void Write(params byte[] data)
        {
            // The count of bytes written is not checked.
            write(master, data, (IntPtr)data.Length);
        }

        public void Dispose()
        {
            close(master);
        }
    }
}
