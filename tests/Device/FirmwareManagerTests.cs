using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using Xunit;

namespace PeldeLia.Tests.Device
{
    /// <summary>
    /// FirmwareManager finds a firmware file's product and version in the image itself: the
    /// version text "RPPMMMM.mm" (PP = product ID, MMMM = major, mm = minor, a trailing D = debug
    /// build) follows a bootloader marker "=CE BL", a "Firmware=" tag, or stands alone as "R13...".
    /// </summary>
    public class FirmwareManagerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, and Dispose deletes it with everything in it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "peldelia-fwm-" + Guid.NewGuid().ToString("N"));

        public FirmwareManagerTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// An Intel HEX record holds the byte count, a 16-bit address with its high byte first, the
        /// type, the data and a checksum. The checksum brings the sum of all the bytes to 0 mod
        /// 256. The end record with type 1 comes out as ":00000001FF".
        /// </summary>
        private static string Record(int type, int address, byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            byte checksum = (byte)(-bytes.Sum(b => b));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + checksum.ToString("X2");
        }

        /// <summary>An Intel HEX image holding some code bytes, then the text and a NUL.</summary>
        private string WriteHex(string name, string text)
        {
            // The code bytes keep the version text away from offset 0, and the NUL ends the text.
            byte[] image = new byte[] { 0x12, 0x34, 0x56, 0x78 }.Concat(Encoding.ASCII.GetBytes(text)).Concat(new byte[] { 0, 0xEA }).ToArray();
            List<string> lines = new List<string>();
            // Each record carries 16 data bytes, and the last one may be shorter. Addresses wrap
            // above 0xFFFF, which these small images never reach.
            for (int offset = 0; offset < image.Length; offset += 16)
            {
                lines.Add(Record(0, offset, image.Skip(offset).Take(16).ToArray()));
            }
            // The type 1 record ends the file.
            lines.Add(Record(1, 0, new byte[0]));
            string path = Path.Combine(_dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// For "R080012.07", 08 is the product, 0012 the major and 07 the minor. A trailing D marks
        /// a debug build.
        /// </summary>
        [Theory]
        [InlineData("=CE BL v1 R080012.07", ProductIDs.nVChassis, 12, 7, false)]
        [InlineData("Firmware= R090003.15D", ProductIDs.PMModule, 3, 15, true)]
        [InlineData("Firmware= R150103.10", ProductIDs.HPC40Series, 103, 10, false)]
        [InlineData("Firmware= R160000.01", ProductIDs.HPC50Series, 0, 1, false)]
        [InlineData("build R130042.07", ProductIDs.APMFixture, 42, 7, false)]
        public void GetInfo_ReadsProductAndVersionFromTheImage(string text, ProductIDs product, int major, int minor, bool debug)
        {
            using (FirmwareManager manager = new FirmwareManager())
            {
                FirmwareManager.FirmwareFileInfo info = manager.GetInfo(WriteHex("fw.hex", text));

                Assert.NotNull(info);
                Assert.Equal(product, info.ProductID);
                Assert.Equal(major, info.MajorVersion);
                Assert.Equal(minor, info.MinorVersion);
                Assert.Equal(debug, info.Debug);
            }
        }

        [Fact]
        public void GetInfo_ImageWithoutVersionText_GivesNull()
        {
            using (FirmwareManager manager = new FirmwareManager())
            {
                Assert.Null(manager.GetInfo(WriteHex("plain.hex", "no version here")));
                // A tag followed by a version that is not all digits gives no info at all.
                Assert.Null(manager.GetInfo(WriteHex("letters.hex", "Firmware= R08ABC.DE")));
            }
        }

        [Fact]
        public void ScannedFiles_GiveTheNewestVersionAndWhetherAnUpdateExists()
        {
            using (FirmwareManager manager = new FirmwareManager())
            {
                List<FirmwareManager.FirmwareEventArgs> events = new List<FirmwareManager.FirmwareEventArgs>();
                manager.FirmwareChanged += (sender, e) => events.Add(e);

                manager.ScanFile(WriteHex("a.hex", "=CE BL R080013.01"));
                manager.ScanFile(WriteHex("b.hex", "=CE BL R080012.07"));
                manager.ScanFile(WriteHex("c.hex", "=CE BL R100001.00"));

                Assert.Equal(3, events.Count(e => e.Event == FirmwareManager.FirmwareEventArgs.FirmwareEvent.FileAdded));
                // c.hex belongs to product 10, so it is left out. The list is ordered by major
                // version, oldest first.
                Assert.Equal(new[] { 12, 13 }, manager.GetFirmwareList(ProductIDs.nVChassis).Select(f => f.MajorVersion));
                Assert.Equal(13, manager.GetNewestFirmware(ProductIDs.nVChassis).MajorVersion);
                // Version 12.9 is older than 13.01, so an update exists. For 13.1 there is none.
                Assert.True(manager.UpdateAvailable(ProductIDs.nVChassis, 12, 9));
                Assert.False(manager.UpdateAvailable(ProductIDs.nVChassis, 13, 1));
                Assert.False(manager.FirmwareAvailable(ProductIDs.MA20Module));
            }
        }

        [Fact]
        public void ScanFile_SameVersionInANewerFile_ReplacesTheOlderOne()
        {
            using (FirmwareManager manager = new FirmwareManager())
            {
                string older = WriteHex("old.hex", "=CE BL R080012.07");
                // Both files hold the same version and differ only in their write times.
                File.SetLastWriteTimeUtc(older, DateTime.UtcNow.AddDays(-1));
                string newer = WriteHex("new.hex", "=CE BL R080012.07");

                manager.ScanFile(older);
                manager.ScanFile(newer);

                Assert.Equal(newer, manager.GetFirmwareList(ProductIDs.nVChassis).Single().FileName);
            }
        }
    }
}
