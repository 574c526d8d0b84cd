using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace BRATANIX.Tests
{
    // Update archives (.dev), opened as MainViewModel.LoadArchiveInfo and BatchUpdateAction open them
    public class ArchiveTests
    {
        private static readonly string[] EntryNames = { "dash.png", "bike.png", "PIC.hex" };

        // Writes an archive encrypted under the key that LoadArchiveInfo derives from the file's name
        private static void WriteArchive(string path)
        {
            var zip = new MemoryStream();
            // The stream is left open so the zip bytes can be read after disposal, which is when
            // the archive is completed.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var name in EntryNames)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write("content of " + name);
                    }
                }
            }
            // Writing left the position at the end; rewound so the archive is read from its start.
            zip.Seek(0, SeekOrigin.Begin);
            var key = Path.GetFileNameWithoutExtension(path) + "KEY_SUFFIX_PLACEHOLDER";
            using (var file = File.Create(path))
            {
                Crypto.Crypt(zip, key, Crypto.SimpleHash("IV_PASSPHRASE_PLACEHOLDER")).CopyTo(file);
            }
        }

        // Opens an archive as LoadArchiveInfo does
        private static ZipArchive OpenArchive(string path)
        {
            var key = Path.GetFileNameWithoutExtension(path) + "KEY_SUFFIX_PLACEHOLDER";
            var IVstring = Crypto.SimpleHash("IV_PASSPHRASE_PLACEHOLDER");
            return new ZipArchive(Crypto.Decrypt(new FileStream(path, FileMode.Open), key, IVstring), ZipArchiveMode.Read);
        }

        // The archive opens under its own name with its entries intact, and not under another name
        [Fact]
        public void ArchiveOpensOnlyUnderTheNameItWasMadeFor()
        {
            // A fresh directory lets the file keep a fixed name, which the key depends on, without
            // meeting a file left by another run.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var path = Path.Combine(dir, "update.dev");
            WriteArchive(path);

            using (var archive = OpenArchive(path))
            {
                foreach (var name in EntryNames)
                {
                    using (var reader = new StreamReader(archive.GetEntry(name).Open()))
                    {
                        Assert.Equal("content of " + name, reader.ReadToEnd());
                    }
                }
            }

            var renamed = Path.Combine(dir, "other.dev");
            File.Copy(path, renamed);
            // Any exception type passes, since a wrong key may fail while decrypting or only while
            // reading the zip.
            Assert.ThrowsAny<Exception>(() => OpenArchive(renamed));
        }
    }
}
