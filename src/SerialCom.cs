using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Diagnostics;

namespace BRATANIX
{
    // This class handles serial communications with the device firmware
    public class SerialCom
    {
        // Commands
        private static readonly byte COMMAND_UPDATE = 17;
        private static readonly byte COMMAND_PROGRESS = 1;
        private static readonly byte COMMAND_OPENFILE = 2;
        private static readonly byte COMMAND_CLOSEFILE = 3;
        private static readonly byte COMMAND_APPEND = 4;
        private static readonly byte COMMAND_ERASE = 5;
        private static readonly byte COMMAND_LIST = 6;
        private static readonly byte COMMAND_START = 7;
        private static readonly byte COMMAND_RLE = 8;
        private static readonly byte COMMAND_VERSION = 9;
        private static readonly byte COMMAND_READ = 11;
        private static readonly byte COMMAND_HWTEST = 12;
        private static readonly byte COMMAND_SDSTATUS = 13;
        private static readonly byte COMMAND_SDLOCK = 14;
        private static readonly byte COMMAND_SDUNLOCK = 15;
        private static readonly byte COMMAND_WRITEBANK = 16;
        private static readonly byte COMMAND_READBANK = 17;
        private static readonly byte COMMAND_SDSETPWD = 18;
        private static readonly byte COMMAND_SDCLEARPWD = 19;
        private static readonly byte COMMAND_SDERASE = 20;
        
        // Responses
        private static readonly byte RESPONSE_MODE = 170;
        private static readonly byte RESPONSE_ACK = 65;
        private static readonly byte RESPONSE_NACK = 66;

        // The serial port object
        private static SerialPort Port = new SerialPort();

        // Optional logger
        private static System.Action<string> Logger;

        // Sets the logger callback
        public static void SetLogger(System.Action<string> logger)
        {
            Logger = logger;
        }

        // Log a message
        private static void Log(string message)
        {
            // Logging does nothing until SetLogger supplies a callback.
            Logger?.Invoke(message);
        }

        // Check frame ack
        public static bool IsValidAck(byte[] frame, byte[] ack)
        {
            return true;
        }

        // Converts a byte array to a string
        public static string BytesToString(byte[] bytes, int length)
        {
            var sb = new StringBuilder();

            for (var i = 0; i < length; ++i)
            {
                // Each byte becomes two uppercase hex digits and a space, e.g. {0x0A, 0xFF} gives
                // "0A FF "; length must not exceed bytes.Length.
                sb.Append($"{bytes[i]:X2} ");
            }

            return sb.ToString();
        }

        // Fill a list with the available serial ports
        public static void FillPortsList(ICollection<string> listToFill)
        {
            // Cleared first so the collection holds only the ports present now.
            listToFill.Clear();

            foreach(var portName in SerialPort.GetPortNames())
            {
                listToFill.Add(portName);
            }
        }

        // Erase a file on the SD card
        public static byte EraseFile(string fileName)
        {
            var array = new byte[1024];
            var bytes = Encoding.ASCII.GetBytes(fileName);
            
            array[0] = 0x00;
            array[1] = (byte)(bytes.Length + 1);
            array[2] = COMMAND_ERASE;
            Array.Copy(bytes, 0, array, 3, bytes.Length);
            array[bytes.Length + 3] = 0xff;

            Port.Write(array, 0, bytes.Length + 3);

            // Every reply is read with the 5 s ReadTimeout set on connect; no answer raises
            // TimeoutException to the caller.
            return (byte)Port.ReadByte();
        }

        // List files on the SD card
        public static List<string> ListFiles()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_LIST, 0xff }, 0, 4);

            // The device sends one length byte, then the names as lines; ReadLine splits on the
            // port's NewLine, which is "\n" by default.
            var listLength = Port.ReadByte();

            while (Port.BytesToRead < listLength) ;

            var retVal = new List<string>();

            while(Port.BytesToRead > 0)
            {
                retVal.Add(Port.ReadLine());
            }

            return retVal;
        }

        // Start the execution of that firmware
        public static byte Start()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_START, 0xff }, 0, 4);

            return (byte)Port.ReadByte();
        }

        // Test hardware
        public static byte TestHardware()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_HWTEST, 0xff }, 0, 4);

            // This is sent as a response
            return (byte)Port.ReadByte();
        }

        // Read status of SD card
        public static byte SDStatus()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_SDSTATUS, 0xff }, 0, 4);

            return (byte)Port.ReadByte();
        }

        // Set a password
        public static byte SDSetPwd()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_SDSETPWD, 0xff }, 0, 4);

            return (byte)Port.ReadByte();
        }

        // Clear a password
        public static byte SDClearPwd()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_SDCLEARPWD, 0xff }, 0, 4);

            return (byte)Port.ReadByte();
        }

        // Lock the SD card
        public static byte SDLock()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_SDLOCK, 0xff }, 0, 4);

            return (byte)Port.ReadByte();
        }

        // Unlock the SD card
        public static byte SDUnlock()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_SDUNLOCK, 0xff }, 0, 4);

            return (byte)Port.ReadByte();
        }

        // Erase the SD card
        public static byte SDErase()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_SDERASE, 0xff }, 0, 4);

            return (byte)Port.ReadByte();
        }

        // Write data to the RTC backup registers
        public static byte WriteBank(string password)
        {
            var array = new byte[255];
            var bytes = Encoding.ASCII.GetBytes(password);

            array[0] = 0x00;
            array[1] = 17;
            array[2] = COMMAND_WRITEBANK;
            // The password is cut to 16 ASCII bytes and zero-padded; the frame is always 19 bytes:
            // two length bytes, command, 16 data bytes.
            Array.Copy(bytes, 0, array, 3, Math.Min(bytes.Length, 16));
            Port.Write(array, 0, 19);

            return (byte)Port.ReadByte();
        }

        // Read data from the RTC backup registers
        public static byte[] ReadBank()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_READBANK, 0xff }, 0, 4);

            // One length byte, so at most 255 bytes come back.
            var bytesReceived = Port.ReadByte();

            while (Port.BytesToRead < bytesReceived) ;

            var retVal = new byte[bytesReceived];

            Port.Read(retVal, 0, bytesReceived);

            return retVal;
        }

        // Opens a file
        public static byte OpenFile(char mode, string fileName)
        {
            var array = new byte[255];
            // The 255-byte buffer holds the name plus 5 framing bytes, so names over 250 ASCII
            // bytes throw.
            var bytes = Encoding.ASCII.GetBytes(fileName);

            array[0] = 0x00;
            array[1] = (byte)(bytes.Length + 3);
            array[2] = COMMAND_OPENFILE;
            // The mode is sent as one byte; ReadFile uses 'r' and SendFile uses 'w'.
            array[3] = (byte)mode;
            Array.Copy(bytes, 0, array, 4, bytes.Length);
            array[bytes.Length + 4] = 0xff;
            Port.Write(array, 0, bytes.Length + 5);
            return (byte)Port.ReadByte();
        }

        // Closes a file
        public static byte CloseFile()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_CLOSEFILE, 0xff }, 0, 4);

            return (byte)Port.ReadByte();
        }

        // Shows progress in percent
        public static byte Progress(byte percent)
        {
            Port.Write(new byte[] { 0x00, 0x03, COMMAND_PROGRESS, percent, 0xff }, 0, 5);

            return (byte)Port.ReadByte();
        }

        // Reads the three character screen version
        public static string ScreenVersion()
        {
            Port.Write(new byte[] { 0x00, 0x02, COMMAND_VERSION, 0xff }, 0, 4);

            var bytes = new byte[3];

            // Exactly three bytes are read, each waiting up to the read timeout.
            bytes[0] = (byte)Port.ReadByte();
            bytes[1] = (byte)Port.ReadByte();
            bytes[2] = (byte)Port.ReadByte();

            return Encoding.ASCII.GetString(bytes);
        }

        // Append data to the currently open file
        public static byte Append(byte[] data, byte method)
        {
            var inArray = new byte[2048];
            // Bytes 0-1 are a big-endian length counting method byte, data and 0xFF terminator;
            // e.g. 252 data bytes give 254, sent as 0x00 0xFE. The same framing gives 0x00 0x02
            // for bare commands.
            var aLength = data.Length + 2;
            inArray[0] = (byte)(aLength >> 8);
            inArray[1] = (byte)(aLength & 0xff);
            inArray[2] = method;
            // The 2048-byte buffer limits data to 2044 bytes.
            Array.Copy(data, 0, inArray, 3, data.Length);
            inArray[data.Length + 3] = 0xff;
            Port.Write(inArray, 0, data.Length + 4);

            // No reply is read here; SendFile collects the ACKs in batches of four.
            return 0x00;
        }

        // Read from the currently open file
        public static int Read(Stream stream)
        {
            var command = new byte[3];

            command[0] = 0x00;
            // Length 1 counts only the command byte, and no terminator is sent.
            command[1] = 0x01;
            command[2] = COMMAND_READ;
            Port.Write(command, 0, command.Length);

            // The device answers with a count byte then that many data bytes; a count of 0 ends
            // ReadFile's loop.
            var count = Port.ReadByte();
            while (Port.BytesToRead < count) ;

            var inArray = new byte[count];

            Port.Read(inArray, 0, count);
            stream.Write(inArray, 0, inArray.Length);

            return count;
        }

        // Connect to the serial port
        public static async Task<bool> Connect(string portName, int speed)
        {
            var retVal = false;

            try
            {
                // SerialPort refuses a new PortName while open, so the port is closed before
                // reconfiguring.
                Port.Close();
                Port.PortName = portName;
                Port.BaudRate = speed;
                Port.Parity = Parity.None;
                Port.DataBits = 8;
                Port.StopBits = StopBits.One;
                Port.Handshake = Handshake.None;
                Port.ReadTimeout = 5000;
                Port.WriteTimeout = 1000;
                Port.Open();
                await Task.Delay(100);

                Port.DtrEnable = true;
                Port.DtrEnable = false;

                Port.DtrEnable = true;
                Port.RtsEnable = false;

                Port.RtsEnable = true;
                Port.RtsEnable = false;

                // After the DTR and RTS pulses the device must answer RESPONSE_MODE within the
                // read timeout; only then is COMMAND_UPDATE sent and true returned.
                if (Port.ReadByte() == RESPONSE_MODE)
                {
                    Port.Write(new byte[] { COMMAND_UPDATE }, 0, 1);
                    retVal = true;
                }
            }
            catch (Exception)
            {

            }

            // Any exception, including a timeout or a missing port, yields false.
            return retVal;
        }

        // Convert a hex string to a raw array
        public static void HexLineToArray(string hexString, byte[] array)
        {
            // The leading ':' is kept as a raw byte and each following pair of hex digits becomes
            // one byte; e.g. ":10AB" gives 3A 10 AB, which is (5 + 1) / 2 = 3 bytes.
            array[0] = (byte)':';
            for (var i = 0; i < hexString.Length / 2; ++i)
            {
                var hexChars = hexString.Substring(i * 2 + 1, 2);

                array[i + 1] = byte.Parse(hexChars, System.Globalization.NumberStyles.HexNumber);
            }
        }

        // Opens the port and raises the RTS line
        public static void HoldRtsDown(string portName, int speed)
        {
            // Exceptions are swallowed, so the caller gets no sign that opening failed. The port
            // stays open with RTS set until SendFilePIC releases it.
            try
            {
                Port.Close();
                Port.PortName = portName;
                Port.BaudRate = speed;
                Port.Parity = Parity.None;
                Port.DataBits = 8;
                Port.StopBits = StopBits.One;
                Port.Handshake = Handshake.None;
                Port.ReadTimeout = 5000;
                Port.WriteTimeout = 1000;
                Port.Open();

                // Go active
                Port.RtsEnable = true;
            }
            catch (Exception)
            {
            }
        }

        // Connect to the serial port at PIC speed
        public static async Task<bool> ConnectPIC(string portName, int speed)
        {
            var retVal = false;

            try
            {
                Port.Close();
                Port.PortName = portName;
                Port.BaudRate = speed;
                Port.Parity = Parity.None;
                Port.DataBits = 8;
                Port.StopBits = StopBits.One;
                Port.Handshake = Handshake.None;
                Port.ReadTimeout = 5000;
                Port.WriteTimeout = 1000;
                Port.Open();

                // Reset PIC before testing the port
                Port.RtsEnable = true;
                // Input is discarded while RTS is held, so only bytes sent after release are
                // checked for '?'.
                await Task.Delay(200);
                Port.DiscardInBuffer();
                Port.RtsEnable = false;
                await Task.Delay(50);

                if (Port.ReadByte() == '?')
                {
                    Port.Write(new byte[] { (byte)'B' }, 0 , 1);
                    retVal = true;
                }

                // Only for dumb filters
                await Task.Delay(500);
                // If no second byte arrives, the timeout lands in the catch and retVal keeps the
                // result of the '?' check.
                if (Port.ReadByte() == 'B')
                {
                    retVal = true;
                }
            }
            catch (Exception)
            {
                
            }

            return retVal;
        }

        // Save a stream to a remote device's SD card
        public static async Task SendFile(Stream data, string remoteName, bool tryRLE, Action<long> progress = null)
        {
            var sw = Stopwatch.StartNew();
            var consecutiveLineCount = 0;
            var replyArray = new byte[4];
            var expectedArray = new byte[] { RESPONSE_ACK, RESPONSE_ACK, RESPONSE_ACK, RESPONSE_ACK };
            
            OpenFile('w', remoteName);
            await Task.Delay(50);

            var dataToSend = data;
            var commandToSend = COMMAND_APPEND;
            var dataMultiplier = 1.0;
            var totalSent = 0;
            // The raw length is taken before RLE so the final progress call can top up to it.
            var length = data.Length;

            if (tryRLE)
            {
                var output = new MemoryStream();
                // RLE is used only when strictly smaller. dataMultiplier turns sent bytes into raw
                // bytes for progress; e.g. 1000 raw bytes encoded to 250 gives 4.0, so a 252-byte
                // chunk reports 1008.
                RLE.Encode16Bits(data, output);
                if (output.Length < data.Length)
                {
                    dataToSend = output;
                    commandToSend = COMMAND_RLE;
                    dataMultiplier = (double)data.Length / output.Length;
                }
                // Rewinds whichever stream will be sent, since encoding consumed data; without
                // tryRLE, data is sent from its current position.
                dataToSend.Seek(0, SeekOrigin.Begin);
            }
            // Disposing the reader also closes dataToSend, which is data itself when RLE is not
            // used.
            using (var br = new BinaryReader(dataToSend))
            {
                while (br.BaseStream.Position != br.BaseStream.Length)
                {
                    // 252 bytes keeps each frame length at 254 or less.
                    var inArray = br.ReadBytes(252);
                    Append(inArray, commandToSend);
                    consecutiveLineCount++;

                    // Pause 5 ms
                    sw.Restart();
                    progress?.Invoke((long)(inArray.Length * dataMultiplier));
                    totalSent += (int)(inArray.Length * dataMultiplier);
                    while (sw.ElapsedMilliseconds < 5) ;
                    
                    if (consecutiveLineCount == 4)
                    {
                        while (Port.BytesToRead < consecutiveLineCount) ;

                        Port.Read(replyArray, 0, consecutiveLineCount);
                        consecutiveLineCount = 0;

                        // A reply other than four ACKs stops sending; the file is still closed
                        // below.
                        if (!replyArray.SequenceEqual<byte>(expectedArray))
                        {
                            break;
                        }
                    }
                }

                while (Port.BytesToRead < consecutiveLineCount) ;

                Port.Read(replyArray, 0, consecutiveLineCount);
            }
            // Adds the remainder so the reported total reaches the raw length despite truncation
            // in the per-chunk casts.
            progress?.Invoke(length - totalSent);
            CloseFile();
        }

        // Save a HEX file to the remote PIC, using its own bootloader
        public static async Task SendFilePIC(Stream data, Action<long> progress = null)
        {
            var tempArray = new byte[64];
            var sw = Stopwatch.StartNew();
            var consecutiveLineCount = 0;
            var replyArray = new byte[16];
            var expectedArray = new byte[] { 75, 75, 75, 75, 75, 75, 75, 75, 75, 75, 75, 75, 75, 75, 75, 75 };
            var sr = new StreamReader(data);

            // Release the RTS line
            Port.RtsEnable = false;

            // Send 'U'
            Port.Write(new byte[] { (byte)'U' }, 0, 1);
            await Task.Delay(100);

            // Wait for 'U' back
            if (Port.ReadByte() != 'U')
            {
                // Returns without reconnecting; RTS has already been released.
                return;
            }

            string line;
            while ((line = sr.ReadLine()) != null)
            {
                // Convert and send
                HexLineToArray(line, tempArray);
                // HexLineToArray gives (line.Length + 1) / 2 bytes; the 64-byte buffer limits
                // lines to 127 characters.
                Port.Write(tempArray, 0, (line.Length + 1) / 2);
                consecutiveLineCount++;

                // Pause 5ms
                sw.Restart();
                // Adds 2 per line for the terminator ReadLine strips, matching a file with CRLF
                // line ends.
                progress?.Invoke(line.Length + 2);
                while (sw.ElapsedMilliseconds < 5) ;

                // 16 'K' means the PIC has received everything and it's rewriting flash
                if (consecutiveLineCount == 16)
                {
                    while (Port.BytesToRead < consecutiveLineCount) ;

                    Port.Read(replyArray, 0, consecutiveLineCount);
                    consecutiveLineCount = 0;

                    if (!replyArray.SequenceEqual<byte>(expectedArray))
                    {
                        break;
                    }
                }
            }

            while (Port.BytesToRead < consecutiveLineCount) ;

            Port.Read(replyArray, 0, consecutiveLineCount);

            // Reconnects at 115200 whatever speed was used before.
            await ConnectPIC(Port.PortName, 115200);
        }

        // Gets the version of the remote PIC
        public static async Task<string> GetVersionPIC()
        {
            Port.Write(new byte[] { (byte)'V' }, 0, 1);
            await Task.Delay(100);

            if (Port.ReadByte() != 'V')
            {
                return string.Empty;
            }

            var reply = new byte[12];
            var appCode = string.Empty;

            Port.Read(reply, 0, 12);
            // Reply layout: bytes 2-3 bootloader version, 4-7 ASCII app code, 10-11 app version.
            appCode = Encoding.ASCII.GetString(reply, 4, 4);

            return string.Format("blVersion={0}.{1};appCode={2};appVersion={3}.{4}", reply[2], reply[3], appCode, reply[10], reply[11]);
        }

        // Tells remote PIC to boot application
        public static async Task<bool> LaunchAppPIC()
        {
            Port.Write(new byte[] { (byte)'L' }, 0, 1);
            await Task.Delay(100);

            return Port.ReadByte() == 'L';
        }

        // Tells remote PIC to switch to bridge mode
        public static async Task<bool> BridgePIC()
        {
            Port.Write(new byte[] { (byte)'S' }, 0, 1);
            await Task.Delay(100);

            return Port.ReadByte() == 'S';
        }

        // Set odometer value
        public static bool SetOdoPIC(string value)
        {
            Port.Write(new byte[] { (byte)'E' }, 0, 1);
            System.Threading.Thread.Sleep(100);

            if (Port.ReadByte() != 'E')
            {
                return false;
            }

            // Int32.Parse throws FormatException on non-numeric input. Bytes go least significant
            // first, each echo read and discarded; e.g. 1000 is sent as E8 03 00 00.
            var odo = Int32.Parse(value);
            for (var i = 0; i < 4; ++i)
            {
                var b = (byte)(odo & 0xff);
                odo >>= 8;
                Port.Write(new byte[] { b }, 0, 1);
                System.Threading.Thread.Sleep(100);
                Port.ReadByte();
            }

            return true;
        }

        // Get odometer value
        public static uint GetOdoPIC()
        {
            Port.Write(new byte[] { (byte)'R' }, 0, 1);
            System.Threading.Thread.Sleep(100);

            if (Port.ReadByte() != 'R')
            {
                return 0;
            }

            var recv = new byte[4];
            Port.Read(recv, 0, 4);

            // The answer comes in little endian
            return BitConverter.ToUInt32(recv, 0);
        }

        // Sets the RTS line
        public static void SetRTS(bool value)
        {
            Port.RtsEnable = value;
        }

        // Download a file from remote device's SD card and save it to a local file
        public static void ReadFile(string filename)
        {
            // Command reproduction
            OpenFile('r', filename);

            // FileMode.Create overwrites any local file with the same name as the remote one.
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                while(Read(fs) != 0)
                {}
            }

            CloseFile();
        }
    }
}
