using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BRATANIX.Stubs;
using Xunit;

namespace BRATANIX.Tests
{
    // SerialCom against the PIC bootloader of the device stand-in; SerialCom's port is static, so one at a time
    [Collection("Device")]
    public class PICTests
    {
        // An Intel HEX record in binary: count, address, type, data and checksum
        private static byte[] Record(int address, byte type, byte[] data)
        {
            // The address goes high byte first, as in the HEX text.
            var record = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, type };
            record.AddRange(data);
            // The checksum makes the record's bytes sum to 0 modulo 256: the end record 00 0000 01
            // sums to 1, so its checksum is 0xFF.
            record.Add((byte)-record.Sum(b => b));
            return record.ToArray();
        }

        // The Test button: ConnectPIC, then GetVersionPIC; no port, not connected
        [Fact]
        public async Task TestConnectsAndReadsTheVersion()
        {
            using (var device = new Device())
            {
                Assert.True(await SerialCom.ConnectPIC(device.PortName, 115200));
                Assert.Equal("blVersion=1.2;appCode=BRTX;appVersion=3.4", await SerialCom.GetVersionPIC());
            }
            // A port that does not exist gives false rather than an exception.
            Assert.False(await SerialCom.ConnectPIC("/dev/no-such-port", 115200));
        }

        // Flashing as BatchUpdateAction does it: each record lands in flash, and the PIC answers and launches after
        [Fact]
        public async Task SendFilePICFlashesEachRecordThenReconnects()
        {
            var records = Enumerable.Range(0, 20)
                .Select(i => Record(i * 16, 0, Enumerable.Range(i, 16).Select(b => (byte)b).ToArray()))
                .Concat(new[] { Record(0, 1, new byte[0]) }).ToList();
            var hex = new MemoryStream(Encoding.ASCII.GetBytes(
                string.Concat(records.Select(r => ":" + BitConverter.ToString(r).Replace("-", "") + "\r\n"))));
            long sent = 0;

            using (var device = new Device())
            {
                Assert.True(await SerialCom.ConnectPIC(device.PortName, 115200));
                await SerialCom.SendFilePIC(hex, progress => sent += progress);

                Assert.Equal(records, device.Flash);
                // Progress adds up to the length of the HEX text, not to the binary record bytes.
                Assert.Equal(hex.Length, sent);
                // After the end record the PIC is still in its bootloader and answers commands.
                Assert.NotEqual(string.Empty, await SerialCom.GetVersionPIC());
                Assert.True(await SerialCom.LaunchAppPIC());
            }
        }

        // The odometer that SetOdoPIC writes is the one that GetOdoPIC reads
        [Fact]
        public async Task SetOdoPICThenGetOdoPICGivesTheValueBack()
        {
            using (var device = new Device())
            {
                Assert.True(await SerialCom.ConnectPIC(device.PortName, 115200));
                Assert.True(SerialCom.SetOdoPIC("123456"));
                Assert.Equal(123456u, SerialCom.GetOdoPIC());
            }
        }
    }
}
