using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRATANIX.Stubs;
using Xunit;

namespace BRATANIX.Tests
{
    // SerialCom against the screen behind the stand-in's PIC bridge, joined as MainViewModel joins the calls
    [Collection("Device")]
    public class ScreenTests
    {
        // Reaches the screen's update mode as SetSplashAction and BatchUpdateAction do
        private static async Task ConnectScreen(Device device)
        {
            Assert.True(await SerialCom.ConnectPIC(device.PortName, 115200));
            Assert.True(await SerialCom.BridgePIC());
            // After BridgePIC the same port is opened again, now carrying the screen's protocol.
            Assert.True(await SerialCom.Connect(device.PortName, 115200));
        }

        // The splash as SetSplashAction sends it: a GCI image in flat colours goes over RLE and arrives whole
        [Fact]
        public async Task SplashArrivesWholeOverRLE()
        {
            var gci = new MemoryStream();
            // The first four bytes give width 480 (0x01e0) and height 272 (0x0110), high byte
            // first, matching the loops below.
            gci.Write(new byte[] { 0x01, 0xe0, 0x01, 0x10, 0x10, 0x00 }, 0, 6);
            foreach (var y in Enumerable.Range(0, 272))
            {
                // Bands of 100, 100 and 72 rows in one colour each make runs far longer than one
                // count can hold.
                var colour = y < 100 ? new byte[] { 0xf8, 0x00 } : y < 200 ? new byte[] { 0x07, 0xe0 } : new byte[] { 0x00, 0x1f };
                foreach (var x in Enumerable.Range(0, 480))
                {
                    gci.Write(colour, 0, 2);
                }
            }
            gci.Seek(0, SeekOrigin.Begin);
            long sent = 0;

            using (var device = new Device())
            {
                await ConnectScreen(device);
                SerialCom.EraseFile("splash.gci");
                await SerialCom.SendFile(gci, "splash.gci", true, progress => sent += progress);

                // The whole file, 6 + 272 × 480 × 2 = 261126 bytes, must arrive unchanged after
                // decoding.
                Assert.Equal(gci.ToArray(), device.Files["splash.gci"].ToArray());
                Assert.Equal(gci.Length, sent);
                // 65 is the acknowledgement that START answers.
                Assert.Equal(65, SerialCom.Start());
            }
        }

        // The screen part of BatchUpdateAction: old files erased, RUNBANK1.4XE sent raw, then back to the PIC
        [Fact]
        public async Task BatchUpdateErasesTheCardThenSendsRunbankRaw()
        {
            var runbank = new byte[600];
            new Random(1).NextBytes(runbank);

            using (var device = new Device())
            {
                device.Files["old.gci"] = new MemoryStream(new byte[] { 1, 2, 3 });
                device.Files["RUNBANK1.4XE"] = new MemoryStream(new byte[] { 4, 5 });
                await ConnectScreen(device);

                // Names come back in the order the files were added.
                Assert.Equal(new[] { "old.gci", "RUNBANK1.4XE" }, SerialCom.ListFiles());
                foreach (var file in SerialCom.ListFiles())
                {
                    SerialCom.EraseFile(file);
                }
                Assert.Empty(SerialCom.ListFiles());
                await SerialCom.SendFile(new MemoryStream(runbank), "RUNBANK1.4XE", true);

                Assert.Equal(runbank, device.Files["RUNBANK1.4XE"].ToArray());
                // ConnectPIC resets the PIC, which leaves the bridge and returns to its
                // bootloader.
                Assert.True(await SerialCom.ConnectPIC(device.PortName, 115200));
                Assert.True(await SerialCom.LaunchAppPIC());
            }
        }

        // ReadFile brings a file of the card back byte for byte, into the current directory
        [Fact]
        public async Task ReadFileBringsTheFileBack()
        {
            // 600 bytes take three reads: 255, 255 and 90.
            var content = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            var directory = Environment.CurrentDirectory;

            using (var device = new Device())
            {
                device.Files["log.dat"] = new MemoryStream(content);
                await ConnectScreen(device);
                // ReadFile writes into the process's current directory, so a fresh one is used and
                // restored afterwards, leaving other tests unaffected.
                Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
                try
                {
                    // At the file's end Read asks for 0 bytes: Mono waits for ReadTimeout and throws where Windows returns 0
                    var error = Record.Exception(() => SerialCom.ReadFile("log.dat"));
                    Assert.True(error == null || error is TimeoutException);
                    Assert.Equal(content, File.ReadAllBytes("log.dat"));
                }
                finally
                {
                    Environment.CurrentDirectory = directory;
                }
            }
        }

        // WriteBank keeps 16 bytes that ReadBank gives back
        [Fact]
        public async Task WriteBankThenReadBankGivesTheBytesBack()
        {
            using (var device = new Device())
            {
                await ConnectScreen(device);

                Assert.Equal(65, SerialCom.WriteBank("password"));
                // The 8 bytes of "password" are followed by 8 zeros to fill the 16-byte bank.
                Assert.Equal(System.Text.Encoding.ASCII.GetBytes("password").Concat(new byte[8]), SerialCom.ReadBank());
            }
        }
    }
}
