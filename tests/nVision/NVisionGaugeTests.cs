using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using GarvoNia.Common.Communication;
using GarvoNia.Modules;
using GarvoNia.Modules.nVisionModules;
using NVisionGauge;
using Xunit;

namespace PeldeLia.Tests.nVision
{
    [CollectionDefinition("nVision gauge", DisableParallelization = true)]
    public class NVisionGaugeCollection
    {
    }

    /// <summary>
    /// The nVision jobs through GarvoNia's own code, joined as the host (PeldeLia MainWindow) joins it, against
    /// the gauge stand-in on 127.0.0.1:3210.
    /// </summary>
    [Collection("nVision gauge")]
    public class NVisionGaugeTests : IDisposable
    {
        private readonly Gauge _gauge = new Gauge(3210);
        private ChassisnVision _chassis;

        public NVisionGaugeTests()
        {
            _gauge.Start();
        }

        public void Dispose()
        {
            if (_chassis != null)
            {
                DisconnectAsHost(_chassis);
            }
            _gauge.Stop();
        }

        // MainWindow: ChassisManager with the host's ScanFilter; the TCP link instead of serial ports.
        private static ChassisnVision Scan()
        {
            ChassisManager manager = new ChassisManager(false);
            manager.ScanFilter.Add(typeof(ChassisnVision));
            manager.ScanFilter.Add(typeof(ChassisHPC40));
            manager.ScanFilter.Add(typeof(ChassisHPC50));
            manager.ScanTCP = true;
            ChassisnVision found = null;
            ManualResetEvent finished = new ManualResetEvent(false);
            manager.ChassisEvent += (s, e) =>
            {
                if (e.Event == ChassisManager.ChassisEventArgs.ChassisEvent.ChassisAdded && e.Chassis is ChassisnVision)
                {
                    found = (ChassisnVision)e.Chassis;
                }
            };
            manager.ScanEvent += (s, e) =>
            {
                if (e.Status == ChassisManager.ScanStatus.ScanFinished) finished.Set();
            };
            Assert.True(manager.StartBackgroundScan());
            Assert.True(finished.WaitOne(TimeSpan.FromSeconds(30)), "scan did not finish");
            return found;
        }

        // MainWindow.ConnectToChassis for an nVision.
        private static void ConnectAsHost(ChassisnVision chassis)
        {
            Assert.True(chassis.Connect(true, true), "Connect failed");
            chassis.SyncTime();
            chassis.MaxBaud = 460800;
            chassis.MonitorChassis = true;
        }

        // MainWindow.DisconnectChassis.
        private static void DisconnectAsHost(ChassisnVision chassis)
        {
            chassis.MonitorChassis = false;
            chassis.Disconnect();
        }

        private ChassisnVision Connected()
        {
            _chassis = Scan();
            Assert.NotNull(_chassis);
            ConnectAsHost(_chassis);
            return _chassis;
        }

        private static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition(), what);
        }

        [Fact]
        public void ScanFindsTheGauge()
        {
            ChassisnVision chassis = Scan();

            Assert.NotNull(chassis);
            Assert.Equal(ChassisBase.ChassisState.Operational, chassis.State);
            Assert.Equal(_gauge.SerialNumber, chassis.SerialNumber);
            Assert.Equal(_gauge.Model, chassis.Model);
            Assert.Equal(14, chassis.FirmwareVersionMajor);
            Assert.Equal(2, chassis.FirmwareVersionMinor);
        }

        [Fact]
        public void ConnectReadsModulesAndSetsTheClock()
        {
            ChassisnVision chassis = Connected();

            GaugeModule lower = _gauge.Module(1), upper = _gauge.Module(2), baro = _gauge.Module(3);
            ModulenVision l = chassis.GetModule(ModulenVision.ModulePosition.Lower);
            ModulenVision u = chassis.GetModule(ModulenVision.ModulePosition.Upper);
            ModulenVision b = chassis.GetModule(ModulenVision.ModulePosition.BARO);
            Assert.IsType<ModulePressure>(l);
            Assert.IsType<ModulePressure>(u);
            Assert.IsType<ModuleBARO>(b);
            Assert.Equal(lower.SerialNumber, l.SerialNumber);
            Assert.Equal(upper.Model, u.Model);
            Assert.Equal(1, b.FirmwareVersionMajor);
            Assert.Equal(4, b.FirmwareVersionMinor);
            Assert.Equal(new DateTime(2025, 3, 14), l.CalibrationDate);
            Assert.Equal(new DateTime(2026, 3, 14), u.CalibrationDueDate);
            Assert.Equal(GarvoNia.Common.Unit.Units.PSIA, l.DefaultUnit.Value);
            Assert.Equal(3, l.EnabledUnits.Count);
            Assert.Equal(100f, ((ModulePressure)l).MaxRange);
            Assert.Equal("MOD 1", l.MessageStore);
            Assert.True(u.GetReading(out double reading, out GarvoNia.Common.Unit.Units unit));
            Assert.Equal(GarvoNia.Common.Unit.Units.PSI, unit);
            Assert.InRange(reading, 99, 105);

            Assert.True(_gauge.ClockSet);
            Assert.InRange((_gauge.Now - DateTime.Now).TotalSeconds, -5, 5);
            Assert.Equal((short)-TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes, _gauge.TimeZoneMinutes);

            // A ping on the closed port opens it, pings, sets protocol 6 and closes it again.
            chassis.MonitorChassis = false;
            chassis.Comm.Close();
            Thread.Sleep(2100);
            lock (_gauge.SyncRoot) _gauge.Log.Clear();
            Assert.True(chassis.Ping());
            lock (_gauge.SyncRoot) Assert.Contains(_gauge.Log, l => l.Contains("PING?"));
            lock (_gauge.SyncRoot) Assert.Contains(_gauge.Log, l => l.Contains("PROTOCOL! 6"));
            Assert.False(chassis.Comm.IsOpen);
        }

        [Fact]
        public void ChangedSettingsAreWrittenAndReadBack()
        {
            _gauge.AdminPassword = 1111;
            ChassisnVision chassis = Connected();
            // The host writes only when the password typed equals the gauge's last written one.
            Assert.Equal(1111u, (uint)chassis.PropBag.GetLastWrittenValue("PROPKEY_ADMIN_PASSWORD"));
            Assert.False(chassis.IsAdminPasswordReset);

            chassis.AdminPassword = 4321;
            chassis.ScreenLockPassword = 77;
            chassis.MessageStore = "Line A";
            chassis.AutoshutoffTimeout = TimeSpan.FromMinutes(30);
            chassis.BacklightTimeout = TimeSpan.FromSeconds(90);
            chassis.LoggingInterval = TimeSpan.FromMilliseconds(500);
            chassis.RunTags = new[] { "a b", "c" };
            chassis.RunTagsEnabled = true;
            chassis.ScreensEnabled = new List<ChassisnVision.ScreenID> { ChassisnVision.ScreenID.MainScreen, ChassisnVision.ScreenID.MemoryScreen };
            chassis.ScreenOrder = new List<ChassisnVision.ScreenID> { ChassisnVision.ScreenID.MemoryScreen, ChassisnVision.ScreenID.MainScreen };
            chassis.ShowScreenNumber = false;
            chassis.ShowCustomStartupScreen = true;
            ModulenVision lower = chassis.GetModule(ModulenVision.ModulePosition.Lower);
            lower.UserSpan = 1.25f;
            lower.MessageStore = "Tank 7";
            ((ModulePressure)lower).UserUnitAbsolute = true;
            Assert.True(chassis.HasChanges);

            Assert.True(chassis.WriteChanges());
            Assert.False(chassis.HasChanges);
            Assert.Equal(4321u, _gauge.AdminPassword);
            // The screens are enabled before they are ordered.
            List<string> log;
            lock (_gauge.SyncRoot) log = _gauge.Log.ToList();
            Assert.True(log.FindIndex(l => l.Contains("SCREENS!")) < log.FindIndex(l => l.Contains("SCREENORDER!")));
            DisconnectAsHost(chassis);
            _chassis = null;

            ChassisnVision again = Connected();
            Assert.Equal(4321u, again.AdminPassword);
            Assert.Equal(4321u, (uint)again.PropBag.GetLastWrittenValue("PROPKEY_ADMIN_PASSWORD"));
            Assert.Equal(77u, again.ScreenLockPassword);
            Assert.Equal("Line A", again.MessageStore);
            Assert.Equal(TimeSpan.FromMinutes(30), again.AutoshutoffTimeout);
            Assert.Equal(TimeSpan.FromSeconds(90), again.BacklightTimeout);
            Assert.Equal(TimeSpan.FromMilliseconds(500), again.LoggingInterval);
            Assert.Equal(new[] { "a b", "c" }, again.RunTags);
            Assert.True(again.RunTagsEnabled);
            Assert.Equal(new[] { ChassisnVision.ScreenID.MemoryScreen, ChassisnVision.ScreenID.MainScreen }, again.ScreenOrder);
            Assert.Equal(new[] { ChassisnVision.ScreenID.MainScreen, ChassisnVision.ScreenID.MemoryScreen }, again.ScreensEnabled);
            Assert.False(again.ShowScreenNumber);
            Assert.True(again.ShowCustomStartupScreen);
            Assert.Equal(1.25f, again.GetModule(ModulenVision.ModulePosition.Lower).UserSpan);
            Assert.Equal("Tank 7", again.GetModule(ModulenVision.ModulePosition.Lower).MessageStore);
            Assert.True(((ModulePressure)again.GetModule(ModulenVision.ModulePosition.Lower)).UserUnitAbsolute);
        }

        [Fact]
        public void StoredRunsAreListedAndDownloaded()
        {
            _gauge.LoggingIntervalMs = 20;
            Assert.True(_gauge.PressRecord("Tank test"));
            Thread.Sleep(3000);
            _gauge.PressStop();
            Assert.True(_gauge.PressRecord(string.Empty));
            Thread.Sleep(500);
            _gauge.PressStop();

            ChassisnVision chassis = Connected();
            // RunNumDownloadedPoints counts module 0 alone and the monitor reads the other modules
            // after it, into the lists RunSamples hands out: wait until every module is complete.
            WaitFor(() => chassis.NumRuns == 2 && chassis.RunDownloadProgress(0) == 1 && chassis.RunDownloadProgress(1) == 1,
                30, "runs not downloaded");

            GaugeRun first = _gauge.Runs[0];
            Assert.True(first.NumPoints > 128, "needs more than one binary request");
            Assert.Equal("Tank test", chassis.RunTag(0));
            Assert.Equal(first.Start.ToString("s"), chassis.RunStartTime(0).ToString("s"));
            Assert.Equal(first.NumPoints, chassis.RunNumTotalPoints(0));
            Assert.Equal(20, chassis.RunSampleFrequency(0));
            Assert.Equal(3, chassis.RunNumModules(0));
            Assert.Equal("U20002", chassis.RunModuleSerialNumber(0, 1));
            for (int module = 0; module < 3; module++)
            {
                Assert.Equal(first.Samples[module].Take(first.NumPoints), chassis.RunSamples(0, module));
            }
        }

        [Fact]
        public void RecordingStartsAndStopsWithAndWithoutTagAndIsRefusedWhenMemoryIsFull()
        {
            ChassisnVision chassis = Connected();
            chassis.RunTagsEnabled = true;
            Assert.True(chassis.WriteChanges());

            ChassisnVision.RecordRequestResult started = chassis.StartRecording("Pump 3");
            Assert.Equal(ChassisnVision.RecordRequestResult.ok | ChassisnVision.RecordRequestResult.recording, started);
            Assert.True(_gauge.Recording);
            Assert.Equal("Pump 3", _gauge.Runs.Last().Tag);
            Thread.Sleep(300);
            Assert.Equal(ChassisnVision.RecordRequestResult.ok, chassis.StopRecording());
            Assert.False(_gauge.Recording);

            chassis.RunTagsEnabled = false;
            Assert.True(chassis.WriteChanges());
            Assert.Equal(ChassisnVision.RecordRequestResult.ok | ChassisnVision.RecordRequestResult.recording, chassis.StartRecording("ignored"));
            Assert.Equal(string.Empty, _gauge.Runs.Last().Tag);
            chassis.StopRecording();
            WaitFor(() => chassis.NumRuns == 2, 10, "new runs not seen by the monitor");

            _gauge.MemoryCapacity = _gauge.Runs.Sum(r => r.Samples.Sum(s => s.Count)) + 30;
            chassis.StartRecording(null);
            WaitFor(() => _gauge.MemoryFull && !_gauge.Recording, 10, "memory did not fill");
            WaitFor(() => chassis.IsMemoryFull, 10, "memory-full not seen by the monitor");
            ChassisnVision.RecordRequestResult refused = chassis.StartRecording(null);
            Assert.Equal(ChassisnVision.RecordRequestResult.memory_full, refused);
            Assert.False(_gauge.Recording);
        }

        // nVisionFirmwareUpdateForm + CommandUpdateGauge: a module image that FirmwareManager lists,
        // flashed through the module bootloader.
        [Fact]
        public void ModuleFirmwareIsUpdatedFromAListedFile()
        {
            byte[] image = new byte[128];
            for (int i = 0; i < image.Length; i++) image[i] = (byte)(i * 7 + 1);
            System.Text.Encoding.ASCII.GetBytes("Firmware= R090003.05").CopyTo(image, 0);
            image[20] = 0;
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nvfw-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            string file = System.IO.Path.Combine(folder, "PM_R090003.05.hex");
            List<string> lines = new List<string>();
            for (int offset = 0; offset < image.Length; offset += 16)
            {
                int address = 0x1100 + offset;
                List<byte> record = new List<byte> { 16, (byte)(address >> 8), (byte)address, 0 };
                record.AddRange(image.Skip(offset).Take(16));
                record.Add((byte)(-record.Sum(b => b)));
                lines.Add(":" + string.Concat(record.Select(b => b.ToString("X2"))));
            }
            lines.Add(":00000001FF");
            System.IO.File.WriteAllLines(file, lines);

            ChassisnVision chassis = Connected();
            chassis.MonitorChassis = false;
            ModulenVision lower = chassis.GetModule(ModulenVision.ModulePosition.Lower);
            FirmwareManager firmware = new FirmwareManager();
            firmware.ScanFile(file);
            FirmwareManager.FirmwareFileInfo listed = Assert.Single(firmware.GetFirmwareList(lower.ProductID));
            FirmwareManager.FirmwareFileInfo fwInfo = new FirmwareManager.FirmwareFileInfo(listed);
            fwInfo.ModuleNumber = lower.SlotNumber;
            fwInfo.ModuleSerialNumber = lower.SerialNumber;
            Assert.True(chassis.AddFirmware(fwInfo));
            chassis.ClearChanges();
            Assert.False(chassis.HasFirmwareUpdateChanges());
            Assert.True(chassis.AddFirmware(fwInfo));
            Assert.True(chassis.HasFirmwareUpdateChanges());
            List<GarvoNia.Common.FirmwareUpdateEventArgs> progress = new List<GarvoNia.Common.FirmwareUpdateEventArgs>();
            chassis.FirmwareUpdateProgress += e => { lock (progress) progress.Add(e); };

            Thread update = chassis.UpdateFirmware();
            Assert.True(update.Join(TimeSpan.FromSeconds(120)), "update did not end");

            GaugeModule module = _gauge.Module(1);
            Assert.Equal("R090003.05", module.FirmwareVersion);
            Assert.Equal(image[40], module.Flash[0x1100 + 40]);
            Assert.Equal(5, chassis.GetModule(ModulenVision.ModulePosition.Lower).FirmwareVersionMinor);
            Assert.Equal(ChassisBase.ChassisState.Operational, chassis.State);
            Assert.False(chassis.HasFirmwareUpdateChanges());
            Assert.DoesNotContain(progress, e => e.State == GarvoNia.Common.FirmwareUpdateEventArgs.FirmwareUpdateState.Failed);

            // A module left in its bootloader does not answer its version query: that update fails.
            progress.Clear();
            module.InBootloader = true;
            Assert.True(chassis.AddFirmware(fwInfo));
            update = chassis.UpdateFirmware();
            Assert.True(update.Join(TimeSpan.FromSeconds(120)), "update did not end");
            Assert.Contains(progress, e => e.State == GarvoNia.Common.FirmwareUpdateEventArgs.FirmwareUpdateState.Failed);
            Assert.DoesNotContain(progress, e => e.State == GarvoNia.Common.FirmwareUpdateEventArgs.FirmwareUpdateState.Success);
            System.IO.Directory.Delete(folder, true);
        }

        // Firmware 6.1: no protocol 3 (that needs 6.2), and recording starts without the run tags
        // that need 8.1.
        [Fact]
        public void OlderFirmwareKeepsItsProtocolAndRecords()
        {
            _gauge.FirmwareVersion = "R080006.01.00.00";
            ChassisnVision chassis = Connected();

            Assert.Equal(2, _gauge.Protocol);
            Assert.Equal(ChassisnVision.RecordRequestResult.ok | ChassisnVision.RecordRequestResult.recording, chassis.StartRecording("ignored"));
            Assert.True(_gauge.Recording);
        }

        [Fact]
        public void DisconnectedGaugeIsFoundAgain()
        {
            ChassisnVision chassis = Connected();
            DisconnectAsHost(chassis);
            _chassis = null;
            Assert.False(chassis.Connected);

            ChassisnVision again = Scan();
            Assert.NotNull(again);
            Assert.Equal(_gauge.SerialNumber, again.SerialNumber);
        }

        [Fact]
        public void RefusedSettingStaysChanged()
        {
            ChassisnVision chassis = Connected();
            chassis.MessageStore = "kept";
            chassis.LoggingInterval = TimeSpan.Zero;   // the gauge NAKs a zero interval

            Assert.False(chassis.WriteChanges());
            Assert.True(chassis.HasChanges);
            Assert.Equal("kept", _gauge.MessageStore);
            Assert.Equal(100, _gauge.LoggingIntervalMs);
        }

        [Fact]
        public void GaugeThatStopsAnsweringIsDisconnected()
        {
            ChassisnVision chassis = Connected();
            _gauge.Silent = true;

            WaitFor(() => !chassis.Connected, 40, "monitor did not notice the silent gauge");
            _chassis = null;
            Assert.Null(Scan());
        }
    }

    /// <summary>The reply rules the nVision jobs rest on, without the stand-in.</summary>
    [Collection("nVision gauge")]
    public class NVisionReplyTests
    {
        // s_VerifyResponse: "data|code" with an 8-digit hex code; bit 31 is a NAK.
        [Theory]
        [InlineData("R080012.11|00000000\r\n", true, 0, "R080012.11")]
        [InlineData("|8000010C", true, unchecked((int)0x8000010C), "")]
        [InlineData("DBG|a,b|00000002", true, 2, "DBG|a,b")]
        [InlineData("R080004.02\r\n", false, 0, "R080004.02")]
        [InlineData("", false, int.MinValue, "")]
        [InlineData("P|0000", false, 0, "P|0000")]
        public void ReplyVerification(string reply, bool valid, int code, string data)
        {
            CommBase comm = new CommTCP(3210);
            ChassisnVision chassis = new ChassisnVision(ref comm, ChassisBase.ChassisState.Operational);

            Assert.Equal(valid, chassis.VerifyResponse(reply, out int responseCode, out string responseData));
            Assert.Equal(code, responseCode);
            Assert.Equal(data, responseData);
        }

        // ReadBinary over CommTCP: "BIN|", 10 10 literal, 10 01 n v run, FF doubled, CR NUL, 10 03 end;
        // the reply is longer than CommTCP's 256-byte receive chunks, with a CR NUL across a boundary.
        [Fact]
        public void BinaryReplyIsUnescapedAndRunLengthDecoded()
        {
            List<byte> expected = new List<byte>();
            List<byte> wire = new List<byte>(System.Text.Encoding.ASCII.GetBytes("BIN|"));
            wire.AddRange(new byte[] { 0x10, 0x01, 0x05, 0x7A, 0x10, 0x10 });
            expected.AddRange(new byte[] { 0x7A, 0x7A, 0x7A, 0x7A, 0x7A, 0x10 });
            while (wire.Count < 255) { wire.Add(0x41); expected.Add(0x41); }
            wire.AddRange(new byte[] { 0x0D, 0x00, 0x00 });           // CR at 255, its NUL at 256, then a 0
            expected.AddRange(new byte[] { 0x0D, 0x00 });
            for (int i = 0; i < 600; i++)
            {
                byte b = (byte)(i * 37);
                expected.Add(b);
                wire.Add(b);
                if (b == 0xFF) wire.Add(0xFF);
                else if (b == 0x10) wire.Add(0x10);
                else if (b == 0x0D) wire.Add(0x00);
            }
            wire.AddRange(new byte[] { 0x10, 0x03 });
            wire.AddRange(System.Text.Encoding.ASCII.GetBytes("|00000000\r\n"));

            TcpListener listener = new TcpListener(IPAddress.Loopback, 3210);
            listener.Start();
            Thread server = new Thread(() =>
            {
                using (Socket s = listener.AcceptSocket())
                {
                    byte[] buf = new byte[256];
                    s.Receive(buf);
                    s.Send(wire.ToArray());
                    Thread.Sleep(500);
                }
            });
            server.Start();
            try
            {
                CommBase comm = new CommTCP(3210);
                comm.NewLine = ChassisnVision.NewLine;
                Assert.True(comm.Open());
                ChassisnVision chassis = new ChassisnVision(ref comm, ChassisBase.ChassisState.Operational);

                byte[] data = chassis.ReadBinary("REC:RUNH? 0 BIN");

                Assert.Equal(expected.ToArray(), data);
                comm.Close();
            }
            finally
            {
                server.Join(2000);
                listener.Stop();
            }
        }

        // A gauge that stops in the middle of a binary reply: the read ends at the timeout.
        [Fact]
        public void BinaryReplyCutOffEndsAtTheTimeout()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 3210);
            listener.Start();
            Thread server = new Thread(() =>
            {
                using (Socket s = listener.AcceptSocket())
                {
                    byte[] buf = new byte[256];
                    s.Receive(buf);
                    s.Send(new byte[] { (byte)'B', (byte)'I', (byte)'N', (byte)'|', 0x05, 0x06, 0x07 });
                    Thread.Sleep(8000);
                }
            });
            server.Start();
            try
            {
                CommBase comm = new CommTCP(3210);
                comm.NewLine = ChassisnVision.NewLine;
                Assert.True(comm.Open());
                ChassisnVision chassis = new ChassisnVision(ref comm, ChassisBase.ChassisState.Operational);

                System.Threading.Tasks.Task<byte[]> read = System.Threading.Tasks.Task.Run(() => chassis.ReadBinary("REC:RUNDATA? 0 0 0 128 BIN"));

                Assert.True(read.Wait(TimeSpan.FromSeconds(6)), "binary read did not end");
                Assert.Equal(new byte[] { 0x05, 0x06, 0x07 }, read.Result);
                comm.Close();
            }
            finally
            {
                server.Join(10000);
                listener.Stop();
            }
        }
    }
}
