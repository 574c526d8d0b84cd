// Stand-in for the dashboard behind its serial adapter, as SerialCom sees it: the PIC's bootloader
// and, behind the PIC's bridge, the screen. It is no device: it answers SerialCom's calls on a Linux
// pseudo-terminal, whose slave is the port that SerialCom opens. A pseudo-terminal has no RTS line,
// so the flush of the port's input (TIOCPKT_FLUSHREAD) that ConnectPIC makes while it holds RTS high
// stands for the PIC's reset: whatever mode it was in, the bootloader starts and says '?'.
// A pseudo-terminal carries no DTR either: the screen greets with 170 (RESPONSE_MODE) when the
// bridge opens, and that greeting, which waits in the port's input across Connect's close and
// reopen, stands for the screen's reset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BRATANIX.Stubs
{
    public class Device : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const ulong TIOCPKT = 0x5420;
        private const byte TIOCPKT_FLUSHREAD = 1;
        private const short POLLIN = 1;
        private const byte COMMAND_UPDATE = 17;
        private const byte RESPONSE_MODE = 170;
        private const byte RESPONSE_ACK = 65;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int ioctl(int fd, ulong request, ref int argument);
        [DllImport("libc")] private static extern int poll(ref PollFd fd, ulong count, int timeout);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern int close(int fd);

        // Thrown in the answering thread when the PIC is reset
        private class ResetException : Exception
        {
        }

        private readonly int master;
        private readonly Thread thread;
        private readonly byte[] buffer = new byte[4096];
        private readonly Queue<byte> received = new Queue<byte>();
        private volatile bool stopped;

        // The port name that SerialCom opens
        public string PortName { get; }

        // The 12 bytes that follow 'V': bootloader 1.2, application "BRTX" 3.4
        public byte[] Version = { 0, 0, 1, 2, (byte)'B', (byte)'R', (byte)'T', (byte)'X', 0, 0, 3, 4 };

        // The HEX records written by 'U' (count, address, type, data and checksum), in order
        public List<byte[]> Flash = new List<byte[]>();

        // The odometer that 'E' writes and 'R' reads
        public uint Odometer;

        // The files on the screen's SD card
        public Dictionary<string, MemoryStream> Files = new Dictionary<string, MemoryStream>();

        // The screen's RTC backup registers, as WRITEBANK left them
        public byte[] Bank = new byte[16];

        // The three characters that VERSION answers
        public string ScreenVersion = "1.0";

        // Opens the pseudo-terminal pair and starts answering
        public Device()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new InvalidOperationException("No pseudo-terminal");
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            var packetMode = 1;
            ioctl(master, TIOCPKT, ref packetMode);
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        // Stops answering and closes the pseudo-terminal
        public void Dispose()
        {
            stopped = true;
            thread.Join();
            close(master);
        }

        // Answers until disposed: the PIC runs its application, and drops what it gets, until a reset
        private void Run()
        {
            var reset = false;
            while (true)
            {
                try
                {
                    if (reset)
                    {
                        Send((byte)'?');
                        Bootloader();
                    }
                    while (true)
                    {
                        Next();
                    }
                }
                catch (ResetException)
                {
                    reset = true;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        // The PIC's bootloader, until it launches the application or bridges to the screen
        private void Bootloader()
        {
            while (true)
            {
                var command = Next();
                switch (command)
                {
                    case (byte)'B':
                        Send(command);
                        break;
                    case (byte)'V':
                        Send(command);
                        Send(Version);
                        break;
                    case (byte)'U':
                        Send(command);
                        Upload();
                        break;
                    case (byte)'L':
                        Send(command);
                        return;
                    case (byte)'E':
                        Send(command);
                        uint odometer = 0;
                        for (var i = 0; i < 4; ++i)
                        {
                            var b = Next();
                            odometer |= (uint)b << (8 * i);
                            Send(b);
                        }
                        Odometer = odometer;
                        break;
                    case (byte)'R':
                        Send(command);
                        Send(BitConverter.GetBytes(Odometer));
                        break;
                    case (byte)'S':
                        Send(command);
                        Screen();
                        return;
                }
            }
        }

        // Takes the HEX records that SendFilePIC sends, each answered 'K', up to the end-of-file record
        private void Upload()
        {
            while (true)
            {
                Next();
                var count = Next();
                var record = new byte[count + 5];
                record[0] = count;
                for (var i = 1; i < record.Length; ++i)
                {
                    record[i] = Next();
                }
                Flash.Add(record);
                Send((byte)'K');
                if (record[3] == 1)
                {
                    return;
                }
            }
        }

        // The screen behind the PIC's bridge: it greets, then takes frames in update mode until START
        private void Screen()
        {
            Send(RESPONSE_MODE);
            while (Next() != COMMAND_UPDATE)
            {
            }

            MemoryStream file = null;
            while (true)
            {
                // Two length bytes, high first, then the command, its arguments and mostly a 0xff end mark
                var frame = new byte[Next() << 8 | Next()];
                for (var i = 0; i < frame.Length; ++i)
                {
                    frame[i] = Next();
                }
                switch (frame[0])
                {
                    case 2: // OPENFILE
                        var name = Encoding.ASCII.GetString(frame, 2, frame.Length - 3);
                        if (frame[1] == 'w')
                        {
                            Files[name] = file = new MemoryStream();
                        }
                        else
                        {
                            file = Files[name];
                            file.Position = 0;
                        }
                        break;
                    case 4: // APPEND
                        file.Write(frame, 1, frame.Length - 2);
                        break;
                    case 8: // RLE
                        RLE.Decode16Bits(new MemoryStream(frame, 1, frame.Length - 2), file);
                        break;
                    case 5: // ERASE
                        Files.Remove(Encoding.ASCII.GetString(frame, 1, frame.Length - 1));
                        break;
                    case 20: // SDERASE
                        Files.Clear();
                        break;
                    case 16: // WRITEBANK
                        Array.Copy(frame, 1, Bank, 0, Bank.Length);
                        break;
                    case 6: // LIST
                        var list = Encoding.ASCII.GetBytes(string.Concat(Files.Keys.Select(key => key + "\n")));
                        Send((byte)list.Length);
                        Send(list);
                        continue;
                    case 11: // READ
                        var chunk = new byte[256];
                        chunk[0] = (byte)file.Read(chunk, 1, 255);
                        Send(chunk.Take(chunk[0] + 1).ToArray());
                        continue;
                    case 9: // VERSION
                        Send(Encoding.ASCII.GetBytes(ScreenVersion));
                        continue;
                    case 17: // READBANK
                        Send((byte)Bank.Length);
                        Send(Bank);
                        continue;
                    case 7: // START: the screen leaves update mode and runs
                        Send(RESPONSE_ACK);
                        return;
                }
                Send(RESPONSE_ACK);
            }
        }

        // Next byte that the program sent; throws ResetException when it flushes the port's input
        private byte Next()
        {
            while (received.Count == 0)
            {
                if (stopped)
                {
                    throw new ObjectDisposedException(nameof(Device));
                }
                var pollFd = new PollFd { Fd = master, Events = POLLIN };
                if (poll(ref pollFd, 1, 50) <= 0)
                {
                    continue;
                }
                var count = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (count <= 0)
                {
                    // Nobody holds the port open
                    Thread.Sleep(10);
                }
                else if (buffer[0] == 0)
                {
                    for (var i = 1; i < count; ++i)
                    {
                        received.Enqueue(buffer[i]);
                    }
                }
                else if ((buffer[0] & TIOCPKT_FLUSHREAD) != 0)
                {
                    throw new ResetException();
                }
            }
            return received.Dequeue();
        }

        // Sends bytes to the program
        private void Send(params byte[] bytes)
        {
            write(master, bytes, (IntPtr)bytes.Length);
        }
    }
}
