// Part of the bench that stands in for the float's serial devices: a pseudo-terminal whose
// device end is linked into the working folder under a port name, such as COM4, for the
// program's System.IO.Ports to open.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Bench
{
    public class Pty
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte[] buf, IntPtr buflen);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        const int O_RDWR = 2, O_NOCTTY = 0x100;

        readonly int master;
        readonly object writeLock = new object();

        public Pty(string portName)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal for " + portName);
            byte[] name = new byte[128];
            ptsname_r(master, name, (IntPtr)name.Length);
            string devicePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            // The bench keeps the device end open too, so that the program may close and reopen
            // the port without the link going down; raw, so nothing is echoed before it opens.
            int device = open(devicePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(device, termios);
            cfmakeraw(termios);
            tcsetattr(device, 0, termios);
            File.Delete(portName);
            File.CreateSymbolicLink(portName, devicePath);
        }

        /// <summary>
        /// Blocks until the program writes; returns the bytes read.
        /// </summary>
        public int Read(byte[] buffer)
        {
            long n = (long)read(master, buffer, (IntPtr)buffer.Length);
            if (n < 0) throw new IOException("read failed: " + Marshal.GetLastPInvokeError());
            return (int)n;
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            lock (writeLock)
            {
                int done = 0;
                while (done < bytes.Length)
                {
                    byte[] rest = new byte[bytes.Length - done];
                    Array.Copy(bytes, done, rest, 0, rest.Length);
                    long n = (long)write(master, rest, (IntPtr)rest.Length);
                    if (n < 0) throw new IOException("write failed: " + Marshal.GetLastPInvokeError());
                    done += (int)n;
                }
            }
        }
    }
}
