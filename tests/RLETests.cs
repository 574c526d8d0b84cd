using System.IO;
using System.Linq;
using Xunit;

namespace BRATANIX.Tests
{
    // RLE as SerialCom.SendFile and the screen use it
    public class RLETests
    {
        // Encodes then decodes with the given pair of methods
        private static byte[] RoundTrip(byte[] raw, System.Action<Stream, Stream> encode, System.Action<Stream, Stream> decode)
        {
            var encoded = new MemoryStream();
            encode(new MemoryStream(raw), encoded);
            // Encoding left the position at the end; rewound so decoding reads from the start.
            encoded.Seek(0, SeekOrigin.Begin);
            var decoded = new MemoryStream();
            decode(encoded, decoded);
            return decoded.ToArray();
        }

        // A run longer than 255 units and an odd length (the one-byte tail) come back as they were
        [Fact]
        public void Encode16BitsThenDecode16BitsGivesTheInputBack()
        {
            // 300 equal units need more than one count byte, and the 7 trailing bytes leave 3
            // units and one loose byte.
            var raw = Enumerable.Repeat(new byte[] { 0x34, 0x12 }, 300).SelectMany(b => b)
                .Concat(new byte[] { 1, 2, 3, 4, 3, 4, 9 }).ToArray();

            Assert.Equal(raw, RoundTrip(raw, RLE.Encode16Bits, RLE.Decode16Bits));
        }

        // A run longer than 255 bytes comes back as it was
        [Fact]
        public void Encode8BitsThenDecode8BitsGivesTheInputBack()
        {
            // 600 equal bytes need more than one count, at most 255 each.
            var raw = Enumerable.Repeat((byte)7, 600).Concat(new byte[] { 1, 2, 2, 3 }).ToArray();

            Assert.Equal(raw, RoundTrip(raw, RLE.Encode8Bits, RLE.Decode8Bits));
        }

        // Units are [count, value]; the bytes that make no whole unit follow a count of 1
        [Fact]
        public void Encode32BitsWritesCountedUnitsThenTheRawTail()
        {
            var raw = new byte[] { 0xaa, 0xbb, 0xcc, 0xdd, 0xaa, 0xbb, 0xcc, 0xdd, 0xaa, 0xbb, 0xcc, 0xdd, 1, 2, 3, 4, 9, 8 };
            var encoded = new MemoryStream();

            RLE.Encode32Bits(new MemoryStream(raw), encoded);

            // Three equal units give 3 and the unit, 01020304 gives 1 and the unit, and the two
            // loose bytes 9 and 8 follow a 1: 18 bytes become 13.
            Assert.Equal(new byte[] { 3, 0xaa, 0xbb, 0xcc, 0xdd, 1, 1, 2, 3, 4, 1, 9, 8 }, encoded.ToArray());
        }
    }
}
