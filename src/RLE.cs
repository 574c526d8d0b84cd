using System.IO;

namespace BRATANIX
{
    // This class handles RLE compression/decompression
    public class RLE
    {
        // 8-bit
        public static void Encode8Bits(Stream rawData, Stream encodedData)
        {
            var inReader = new BinaryReader(rawData);
            var outWriter = new BinaryWriter(encodedData);
            // The first byte is read before the loop, so empty input throws EndOfStreamException.
            // Output is (count, value) pairs with count capped at 255; e.g. 300 bytes of 0x41 give
            // FF 41 2D 41.
            var lastByte = inReader.ReadByte();
            byte count = 1;

            while (inReader.BaseStream.Position != inReader.BaseStream.Length)
            {
                var v = inReader.ReadByte();
                if (v == lastByte && count < 255)
                {
                    ++count;
                    continue;
                }

                outWriter.Write(count);
                outWriter.Write(lastByte);
                count = 1;
                lastByte = v;
            }
            // Writes the final run, which the loop never emits.
            outWriter.Write(count);
            outWriter.Write(lastByte);
        }

        public static void Decode8Bits(Stream encodedData, Stream rawData)
        {
            var inReader = new BinaryReader(encodedData);
            var outWriter = new BinaryWriter(rawData);

            // Input must be whole (count, value) pairs; an odd trailing byte makes the second
            // ReadByte throw.
            while (inReader.BaseStream.Position != inReader.BaseStream.Length)
            {
                var count = inReader.ReadByte();
                var c = inReader.ReadByte();
                for (var i = 0; i < count; ++i)
                {
                    outWriter.Write(c);
                }
            }
        }


        // 16-bit
        public static void Encode16Bits(Stream rawData, Stream encodedData)
        {
            var inReader = new BinaryReader(rawData);
            var outWriter = new BinaryWriter(encodedData);
            // Records are 3 bytes: a count byte and a 16-bit value, read and written little-endian
            // by BinaryReader and BinaryWriter so byte order round-trips.
            var lastU16 = inReader.ReadUInt16();
            byte count = 1;

            // Stops once fewer than 2 bytes remain, leaving an odd final byte for the tail record
            // below.
            while (inReader.BaseStream.Position < inReader.BaseStream.Length - 1)
            {
                var v = inReader.ReadUInt16();
                if (v == lastU16 && count < 255)
                {
                    ++count;
                    continue;
                }

                outWriter.Write(count);
                outWriter.Write(lastU16);
                count = 1;
                lastU16 = v;
            }
            outWriter.Write(count);
            outWriter.Write(lastU16);
            if (inReader.BaseStream.Position != inReader.BaseStream.Length)
            {
                // An odd trailing byte becomes a 2-byte (1, byte) record; it is the only record
                // shorter than 3 bytes, which is how Decode16Bits tells it apart.
                outWriter.Write((byte)1);
                outWriter.Write(inReader.ReadByte());
            }
        }

        public static void Decode16Bits(Stream encodedData, Stream rawData)
        {
            var inReader = new BinaryReader(encodedData);
            var outWriter = new BinaryWriter(rawData);

            // Runs while at least 3 bytes, one full record, remain.
            while (inReader.BaseStream.Position < inReader.BaseStream.Length - 2)
            {
                var count = inReader.ReadByte();
                var c = inReader.ReadUInt16();
                for (var i = 0; i < count; ++i)
                {
                    outWriter.Write(c);
                }
            }
            // Two bytes left means the odd-byte tail: its count is skipped and the raw byte
            // written once.
            if (inReader.BaseStream.Position != inReader.BaseStream.Length)
            {
                inReader.ReadByte();
                outWriter.Write(inReader.ReadByte());
            }
        }

        // 32-bit
        public static void Encode32Bits(Stream rawData, Stream encodedData)
        {
            var inReader = new BinaryReader(rawData);
            var outWriter = new BinaryWriter(encodedData);
            // Records are a count byte plus a 4-byte value; the loop stops with fewer than 4 bytes
            // left.
            var lastU32 = inReader.ReadUInt32();
            byte count = 1;

            while (inReader.BaseStream.Position < inReader.BaseStream.Length - 3)
            {
                var v = inReader.ReadUInt32();
                if (v == lastU32 && count < 255)
                {
                    ++count;
                    continue;
                }

                outWriter.Write(count);
                outWriter.Write(lastU32);
                count = 1;
                lastU32 = v;
            }
            outWriter.Write(count);
            outWriter.Write(lastU32);
            if (inReader.BaseStream.Position != inReader.BaseStream.Length)
            {
                // A tail of 1 to 3 bytes is written as a single count of 1 followed by those raw
                // bytes.
                outWriter.Write((byte)1);
                while (inReader.BaseStream.Position != inReader.BaseStream.Length)
                {
                    outWriter.Write(inReader.ReadByte());
                }
            }
        }
    }
}
