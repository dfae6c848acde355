using Xunit;
using GarvoNia.PeldeLia.Updates;
using GarvoNia.Updates.Objects;
using GarvoNia.Updates.Products;

namespace PeldeLia.Tests.Updates;

/// <summary>
/// The update jobs of the host, run against the update service stand-in as MainWindow, UpdateScreen,
/// RemoteModuleConfig and AvailableUpdateButton join the update classes.
/// </summary>
[Collection("UpdateService")]
public class UpdateJobTests
{
    /// <summary>
    /// PeldeLiaUpdateFileLocator reads App.SoftwarePath, and App (a WPF Application) cannot load
    /// here; the start-up check finds no downloaded setup through this one.
    /// </summary>
    private sealed class NoDownloadedSetups : ILocator
    {
        public List<ProductUpdateDetail> Locate() => new List<ProductUpdateDetail>();
    }

    /// <summary>
    /// Only CurrentVersion varies between tests. The hardware version is pinned at 0.0.0 and the
    /// locator finds nothing on disk, so any update found comes from the service.
    /// </summary>
    private static PeldeLiaUpdateManager PeldeLiaManager(Version current) =>
        new PeldeLiaUpdateManager(new UpdateRequestInformation
        {
            CurrentVersion = current,
            HardwareVersion = new SimpleVersion { Major = 0, Minor = 0, Patch = 0 },
            Locator = new NoDownloadedSetups(),
            Product = Product.PeldeLia
        });

    /// <summary>
    /// As UpdateScreen.CheckForChassisUpdate builds it from the chassis' firmware release name.
    /// </summary>
    private static FirmwareUpdateManager ChassisManager(string firmwareDirectory, string chassisFirmware, string product)
    {
        // The current firmware and the hardware major both come from the chassis' release name.
        // Hardware minor and patch are zeroed, as AddRelease writes them, so matching turns on the
        // major alone.
        var softwareVersion = new ProductHardwareFirmwareVersion(chassisFirmware);
        return new FirmwareUpdateManager(new UpdateRequestInformation
        {
            CurrentVersion = softwareVersion.FirmwareVersion,
            HardwareVersion = new SimpleVersion { Major = softwareVersion.HardwareVersion.Major, Minor = 0, Patch = 0 },
            Locator = new HpcFirmwareFileLocator(firmwareDirectory, softwareVersion.FirmwareVersion, product),
            Product = product
        });
    }

    /// <summary>
    /// Three cases against a current version of 1.0.0: a newer 1.1.0 is found, an equal 1.0.0 is
    /// not newer, and a stopped service is expected to give false rather than throw.
    /// </summary>
    [Theory]
    [InlineData("1.1.0", true, true)]
    [InlineData("1.0.0", true, false)]
    [InlineData("1.1.0", false, false)]
    public async Task CheckForUpdateAsync_TellsWhetherTheServiceHasANewerPeldeLia(string release, bool serviceRunning, bool expected)
    {
        using var run = new UpdateServiceRun();
        // The minor version is taken from the release text and the major is fixed at 1. So every
        // release here must read "1.x.0": "1.1.0" gives minor 1 and "1.0.0" gives minor 0.
        run.AddRelease($"PeldeLia{release}Setup.exe", new byte[] { 1, 2, 3 }, Product.PeldeLia, release, 1, int.Parse(release.Split('.')[1]), 0);
        if (!serviceRunning)
        {
            // The release files stay in the folder, but nothing serves them any more.
            run.StopService();
        }

        Assert.Equal(expected, await PeldeLiaManager(new Version(1, 0, 0, 0)).CheckForUpdateAsync());
    }

    [Fact]
    public async Task PackageDownloader_LandsTheNewestReleaseAndVerifiesIt()
    {
        using var run = new UpdateServiceRun();
        var setup = Guid.NewGuid().ToByteArray();
        run.AddRelease("PeldeLia1.2.0Setup.exe", setup, Product.PeldeLia, "1.2.0", 1, 2, 0);
        var update = await PeldeLiaManager(new Version(1, 0, 0, 0)).GetNewestUpdateAsync();

        // LocalFolder already ends with a separator, hence plain concatenation. Release "1.2.0"
        // gives "<local>PeldeLia1.2.0Setup.exe".
        var path = run.LocalFolder + "PeldeLia" + update.ReleaseName + "Setup.exe";
        await new PackageDownloader(update, new FileInfo(path)).DownloadAsync();

        // DownloadedUpdates is reached through the type and is shared by every download in the
        // process, so only this test's own update is looked up.
        Assert.True(PackageDownloader.DownloadedUpdates.TryGetValue(update, out var file));
        Assert.Equal(path, file.FullName);
        // Sixteen fresh Guid bytes make the content unique to this run, so a stale file cannot
        // pass.
        Assert.Equal(setup, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task PackageDownloader_RefusesAndDropsAPackageWhoseBytesDoNotMatchItsHash()
    {
        using var run = new UpdateServiceRun();
        run.AddRelease("PeldeLia1.3.0Setup.exe", Guid.NewGuid().ToByteArray(), Product.PeldeLia, "1.3.0", 1, 3, 0);
        // The update is fetched before the file is rewritten, so it carries the hash of the first
        // bytes.
        var update = PeldeLiaManager(new Version(1, 0, 0, 0)).GetNewestUpdate();
        // The package changes after the service announced its hash.
        File.WriteAllBytes(Path.Combine(run.ReleaseFolder, "PeldeLia1.3.0Setup.exe"), Guid.NewGuid().ToByteArray());

        var path = run.LocalFolder + "PeldeLia" + update.ReleaseName + "Setup.exe";
        await new PackageDownloader(update, new FileInfo(path)).DownloadAsync();

        // On a mismatch the test expects neither a registered download nor a file left behind.
        Assert.False(PackageDownloader.DownloadedUpdates.ContainsKey(update));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void FirmwareUpdateManager_MergesLocalHpcFilesAndServiceReleasesNewestFirst()
    {
        using var run = new UpdateServiceRun();
        var hpc50 = Product.Hpc50SeriesChassis;
        // The same release exists locally and on the service. It must appear once, and as the
        // local file.
        File.WriteAllBytes(run.LocalFolder + "R160005.2.bin", UpdateServiceRun.HpcFirmware("R160005.2", "HPC50"));
        run.AddRelease("R160005.2.bin", UpdateServiceRun.HpcFirmware("R160005.2", "HPC50"), hpc50, "R160005.2", 5, 2, 0, 0);
        run.AddRelease("R160006.1.bin", UpdateServiceRun.HpcFirmware("R160006.1", "HPC50"), hpc50, "R160006.1", 6, 1, 0, 0);
        run.AddRelease("R160003.0.bin", UpdateServiceRun.HpcFirmware("R160003.0", "HPC50"), hpc50, "R160003.0", 3, 0, 0, 0);
        // The only release with hardware major 1. It is expected absent from the list for this
        // chassis.
        run.AddRelease("R161008.0.bin", UpdateServiceRun.HpcFirmware("R161008.0", "HPC50"), hpc50, "R161008.0", 8, 0, 0, 1);

        var manager = ChassisManager(run.LocalFolder, "R160004.1", hpc50);
        var newest = manager.GetNewestUpdate();
        Assert.Equal("R160006.1", newest.ReleaseName);
        // The newest release exists only on the service, so it comes with a download address.
        Assert.NotNull(newest.UpdateUri);

        var available = manager.GetAvailableUpdates();
        // Older releases than the chassis' own are listed too, newest first.
        Assert.Equal(new[] { "R160006.1", "R160005.2", "R160003.0" }, available.Select(u => u.ReleaseName));
        Assert.Null(available[1].UpdateUri); // the file already downloaded is the one offered

        // At the newest firmware nothing is offered as an update; older releases are listed
        // only for the AllowAllFirmwareUpdates path (UpdateScreen.HandleOlderFirmware).
        var atNewest = ChassisManager(run.LocalFolder, "R160006.1", hpc50);
        // At the newest firmware an update object still comes back, but with no release name.
        Assert.Null(atNewest.GetNewestUpdate().ReleaseName);
        // The count stays 3: the installed release and the older ones are still listed.
        Assert.Equal(3, atNewest.GetAvailableUpdates().Count);
    }

    /// <summary>
    /// No service releases are added, so only local files count. A chassis at R150103.1 is offered
    /// R150104.0 but not R150101.1. A chassis at R150101.1 is offered neither.
    /// </summary>
    [Theory]
    [InlineData("R150103.1", new[] { "R150104.0" })]
    [InlineData("R150101.1", new string[0])]
    public void HpcFirmwareFileLocator_NeverOffersHpc40Firmware110(string chassisFirmware, string[] expected)
    {
        using var run = new UpdateServiceRun();
        File.WriteAllBytes(run.LocalFolder + "R150101.1.bin", UpdateServiceRun.HpcFirmware("R150101.1", "HPC40"));
        File.WriteAllBytes(run.LocalFolder + "R150104.0.bin", UpdateServiceRun.HpcFirmware("R150104.0", "HPC40"));

        var available = ChassisManager(run.LocalFolder, chassisFirmware, Product.Hpc40SeriesChassis).GetAvailableUpdates();

        Assert.Equal(expected, available.Select(u => u.ReleaseName));
    }

    [Fact]
    public void FirmwareUpdateManager_MergesLocalRemoteModuleFilesAndServiceReleasesNewestFirst()
    {
        using var run = new UpdateServiceRun();
        var binary = UpdateServiceRun.HpcFirmware("", "");
        File.WriteAllBytes(run.LocalFolder + "APMi.1.0.5.bin", binary);
        // The ATMi file shares the folder but belongs to another product, and must stay out of the
        // list.
        File.WriteAllBytes(run.LocalFolder + "ATMi.1.2.0.bin", binary);
        run.AddRelease("APMi.1.1.0.bin", binary, Product.APMi, "APMi.1.1.0", 1, 1, 0, 1);
        run.AddRelease("APMi.1.0.1.bin", binary, Product.APMi, "APMi.1.0.1", 1, 0, 1, 1);

        // As UpdateScreen.CheckForRemoteModuleUpdate builds it for a module with firmware 1.0.3.
        var version = new Version("1.0.3");
        // Hardware major 1 matches the hardware major given to both service releases.
        var manager = new FirmwareUpdateManager(new UpdateRequestInformation
        {
            CurrentVersion = version,
            HardwareVersion = new SimpleVersion { Major = 1, Minor = 0, Patch = 0 },
            Locator = new AxMiFirmwareFileLocator(run.LocalFolder, version, Product.APMi),
            Product = Product.APMi
        });

        Assert.Equal("APMi.1.1.0", manager.GetNewestUpdate().ReleaseName);
        // The local 1.0.5 slots between the two service releases, and the older 1.0.1 is still
        // listed.
        Assert.Equal(new[] { "APMi.1.1.0", "APMi.1.0.5", "APMi.1.0.1" }, manager.GetAvailableUpdates().Select(u => u.ReleaseName));
    }
}

public class PeldeLiaUpdateInstallerTests
{
    [Fact]
    public void Install_StartsTheSetup()
    {
        // A harmless stand-in for a downloaded setup: a script that leaves a mark beside itself.
        var setup = Path.Combine(Path.GetTempPath(), $"PeldeLia{Guid.NewGuid():N}Setup.exe");
        // A shell script under an .exe name. It writes "$0.ran", so the mark lands at setup +
        // ".ran".
        File.WriteAllText(setup, "#!/bin/sh\necho ran > \"$0.ran\"\n");
        // Needs a Unix host: SetUnixFileMode is not supported on Windows. Without the execute bit
        // the script could not start.
        File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            new PeldeLiaUpdateInstaller().Install(setup);

            // Install may return before the script has run, so the mark is polled for up to 10 s
            // at 50 ms steps.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!File.Exists(setup + ".ran") && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
            Assert.True(File.Exists(setup + ".ran"));
        }
        finally
        {
            // File.Delete does not throw for a missing file, so cleanup works whether or not the
            // script ran.
            File.Delete(setup);
            File.Delete(setup + ".ran");
        }
    }
}
