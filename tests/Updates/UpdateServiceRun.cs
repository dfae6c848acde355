using Xunit;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GarvoNia.PeldeLia.Updates.Configuration;
using UpdateService;

namespace PeldeLia.Tests.Updates;

[CollectionDefinition("UpdateService", DisableParallelization = true)]
public class UpdateServiceCollection
{
}

/// <summary>
/// A release folder served by the update service stand-in on a free loopback port, a local folder
/// (PeldeLia's firmware or software folder) and UpdateServiceUrl pointing at the stand-in.
/// </summary>
public sealed class UpdateServiceRun : IDisposable
{
    private static readonly object MapperLock = new object();
    private static bool _mapperConfigured;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "peldelia-updates-" + Guid.NewGuid().ToString("N"));
    private UpdateServiceStandIn _service;

    public UpdateServiceRun()
    {
        Directory.CreateDirectory(ReleaseFolder);
        Directory.CreateDirectory(LocalFolder);

        // App.Application_Startup runs this once before any update check.
        lock (MapperLock)
        {
            if (!_mapperConfigured)
            {
                AutoMapperConfiguration.Configure();
                _mapperConfigured = true;
            }
        }

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _service = new UpdateServiceStandIn(ReleaseFolder, port);
        _service.Start();
        SetUpdateServiceUrl(_service.BaseUrl);
    }

    public string ReleaseFolder => Path.Combine(_root, "releases");

    /// <summary>
    /// Ends with a separator, as App.FirmwarePath and App.SoftwarePath do.
    /// </summary>
    public string LocalFolder => Path.Combine(_root, "local") + Path.DirectorySeparatorChar;

    public void AddRelease(string fileName, byte[] content, string product, string releaseName, int major, int minor, int patch, int? hardwareMajor = null)
    {
        File.WriteAllBytes(Path.Combine(ReleaseFolder, fileName), content);
        var hardware = hardwareMajor.HasValue ? $",\"HardwareVersion\":{{\"Major\":{hardwareMajor},\"Minor\":0,\"Patch\":0}}" : "";
        File.WriteAllText(Path.Combine(ReleaseFolder, fileName + ".json"),
            $"{{\"Product\":\"{product}\",\"ReleaseName\":\"{releaseName}\",\"ReleaseNote\":\"Release {releaseName}\",\"MajorVersion\":{major},\"MinorVersion\":{minor},\"PatchVersion\":{patch}{hardware}}}");
    }

    public void StopService()
    {
        _service?.Dispose();
        _service = null;
    }

    /// <summary>
    /// An HPC firmware file as HpcFirmwareFileLocator reads it: binary bytes, then at 0x100 the
    /// release tag, the processor and the chassis, 16 bytes each.
    /// </summary>
    public static byte[] HpcFirmware(string releaseTag, string chassis)
    {
        var bytes = new byte[0x100 + 48 + 64];
        for (var i = 0; i < 0x100; i++)
        {
            bytes[i] = (byte)(0x80 + i % 0x40);
        }
        Encoding.ASCII.GetBytes(releaseTag).CopyTo(bytes, 0x100);
        Encoding.ASCII.GetBytes("SAM4SD32").CopyTo(bytes, 0x110);
        Encoding.ASCII.GetBytes(chassis).CopyTo(bytes, 0x120);
        return bytes;
    }

    /// <summary>
    /// UpdatesServiceQueries reads the address from the appSettings of the running program's config.
    /// </summary>
    private static void SetUpdateServiceUrl(string url)
    {
        var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        config.AppSettings.Settings.Remove("UpdateServiceUrl");
        config.AppSettings.Settings.Add("UpdateServiceUrl", url);
        config.Save(ConfigurationSaveMode.Modified);
        ConfigurationManager.RefreshSection("appSettings");
    }

    public void Dispose()
    {
        StopService();
        Directory.Delete(_root, true);
    }
}
