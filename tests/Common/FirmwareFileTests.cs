using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GarvoNia.Common.Util;
using Xunit;

namespace PeldeLia.Tests.Common
{
    public class FirmwareFileTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "peldelia-fw-" + Guid.NewGuid().ToString("N"));

        public FirmwareFileTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static string Record(int type, int address, params byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            byte checksum = (byte)(-bytes.Sum(b => b));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + checksum.ToString("X2");
        }

        private static readonly string[] s_hex =
        {
            Record(4, 0, 0x00, 0x01),               // upper address 0x0001 -> base 0x10000
            Record(0, 0x0000, 1, 2, 3, 4),
            Record(0, 0x0010, 5, 6),                // gap 0x10004..0x1000F stays 0xFF
            Record(5, 0, 0x00, 0x01, 0x00, 0x20),   // start address 0x10020
            Record(1, 0),
        };

        private string Write(string name, string[] lines)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        private string Zip(string name, string entry, byte[] content)
        {
            string path = Path.Combine(_dir, name);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (Stream s = zip.CreateEntry(entry).Open())
            {
                s.Write(content, 0, content.Length);
            }
            return path;
        }

        private static void AssertImage(HEXFileReader reader)
        {
            Assert.Equal(0x10000, reader.BaseAddress);
            Assert.Equal(0x10012, reader.MaxAddress);
            Assert.Equal(0x10020, reader.StartAddress);
            byte[] image = reader.GetBytes(0xFFFE, 0x14);
            Assert.Equal(new byte[] { 0xFF, 0xFF, 1, 2, 3, 4 }, image.Take(6));
            Assert.All(image.Skip(6).Take(12), b => Assert.Equal(0xFF, b));
            Assert.Equal(new byte[] { 5, 6 }, image.Skip(18));
        }

        [Fact]
        public void HexReader_LoadsAPlainHexFileAtItsAddresses()
        {
            string path = Write("fw.hex", s_hex);
            HEXFileReader reader = new HEXFileReader();

            Assert.True(HEXFileReader.IsHEXFile(path));
            Assert.True(reader.Read(path));
            AssertImage(reader);
        }

        [Fact]
        public void HexReader_LoadsTheHexEntryOfAZip()
        {
            string path = Zip("fw.zip", "fw.hex", System.Text.Encoding.ASCII.GetBytes(string.Join("\r\n", s_hex) + "\r\n"));
            HEXFileReader reader = new HEXFileReader();

            Assert.True(HEXFileReader.ISHEXZipFile(path));
            Assert.True(reader.Read(path));
            AssertImage(reader);
        }

        [Fact]
        public void HexReader_FillsARangeWhollyBelowItsBase()
        {
            HEXFileReader reader = new HEXFileReader();
            Assert.True(reader.Read(Write("fw.hex", s_hex)));

            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, reader.GetBytes(0x1100, 4));
        }

        [Fact]
        public void FirmwareCheck_LeavesAZipUnlocked()
        {
            string path = Zip("fw.zip", "image.bin", new byte[] { 0x7F, 0xFF, 0x00 });

            Assert.True(HEXFileReader.IsHEXFile(path) || BINFileReader.IsBINFile(path));
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void HexReader_RefusesAFileCutShortBeforeItsEndRecord()
        {
            HEXFileReader reader = new HEXFileReader();

            Assert.False(reader.Read(Write("cut.hex", s_hex.Take(3).ToArray())));
        }

        [Fact]
        public void BinReader_TellsBinaryImagesFromText()
        {
            string bin = Path.Combine(_dir, "fw.bin");
            File.WriteAllBytes(bin, new byte[] { 0x00, 0x20, 0x00, 0x20, 0xC1, 0x01 });
            string text = Path.Combine(_dir, "notes.bin");
            File.WriteAllText(text, "just text");

            Assert.True(BINFileReader.IsBINFile(bin));
            Assert.False(BINFileReader.IsBINFile(text));
            Assert.True(BINFileReader.IsBINFile(Zip("fw.zip", "image.bin", new byte[] { 0x7F, 0xFF, 0x00 })));
            Assert.False(HEXFileReader.IsHEXFile(bin));
        }
    }
}
