// Stand-in for the update web service that PeldeLia asks for new releases of itself and of gauge firmware
// (no such service can be reached from here). A plain HttpListener bound to 127.0.0.1 (also answering as
// localhost) on a given port:
//   GET /json/reply/ProductUpdate?Product=..&ProductHardwareVersion={..}&CurrentVersion={..}&NewestVersionOnly=..
//       (the route the JsonServiceClient replacement sends a ProductUpdate to) answers a ProductUpdateResponse
//       in JSON, computed from the release folder: releases of the product whose hardware version matches (a
//       release that names none fits any hardware), newest first; with NewestVersionOnly only the newest
//       one, and only when it is newer than CurrentVersion; otherwise all of them, so that older releases
//       can be offered too.
//   GET /packages/<file> serves a package file of the folder.
// A package is any file F of the folder that has a sidecar F.json beside it, e.g. R160105.2.bin.json:
//   {"Product":"HPC50 Series Chassis","ReleaseName":"R160105.2","ReleaseNote":"...",
//    "MajorVersion":5,"MinorVersion":2,"PatchVersion":0,"HardwareVersion":{"Major":1,"Minor":0,"Patch":0}}
// The MD5 (upper-case hex) and the URL of each package are worked out by the service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GarvoNia.Updates.Objects;
using ServiceStack.Text;

namespace UpdateService
{
    public class UpdateServiceStandIn : IDisposable
    {
        private const string ReplyRoute = "/json/reply/" + nameof(ProductUpdate);
        private const string PackagesRoute = "/packages/";

        private readonly DirectoryInfo _folder;
        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;

        public UpdateServiceStandIn(string folder, int port)
        {
            _folder = new DirectoryInfo(folder);
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            // The same loopback address under the name a config may give it.
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        /// <summary>
        /// The address to give PeldeLia as UpdateServiceUrl.
        /// </summary>
        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "UpdateService" };
            _thread.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"{context.Request.Url}: {e.Message}");
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");

            if (context.Request.HttpMethod == "GET" && path.Equals(ReplyRoute, StringComparison.OrdinalIgnoreCase))
            {
                var request = ReadRequest(context.Request.QueryString);
                var body = Encoding.UTF8.GetBytes(JsonSerializer.SerializeToString(FindUpdates(request)));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                return;
            }

            if (context.Request.HttpMethod == "GET" && path.StartsWith(PackagesRoute, StringComparison.Ordinal))
            {
                var name = Uri.UnescapeDataString(path.Substring(PackagesRoute.Length));
                var release = ReadReleases().FirstOrDefault(r => r.File.Name == name);
                if (release != null)
                {
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.ContentLength64 = release.File.Length;
                    using (var file = release.File.OpenRead())
                    {
                        file.CopyTo(context.Response.OutputStream);
                    }
                    return;
                }
            }

            context.Response.StatusCode = 404;
        }

        /// <summary>
        /// Reads the request DTO from the query string: each value is a JSV value, as ServiceStack writes it.
        /// </summary>
        private static ProductUpdate ReadRequest(System.Collections.Specialized.NameValueCollection query)
        {
            var request = new ProductUpdate();
            foreach (var property in typeof(ProductUpdate).GetProperties())
            {
                var value = query[property.Name];
                if (value != null)
                {
                    property.SetValue(request, TypeSerializer.DeserializeFromString(value, property.PropertyType));
                }
            }
            return request;
        }

        private ProductUpdateResponse FindUpdates(ProductUpdate request)
        {
            var releases = ReadReleases()
                .Where(r => r.Product == request.Product)
                .Where(r => r.HardwareVersion == null || SameVersion(r.HardwareVersion, request.ProductHardwareVersion))
                .OrderByDescending(r => r.MajorVersion).ThenByDescending(r => r.MinorVersion).ThenByDescending(r => r.PatchVersion)
                .ToList();

            if (request.NewestVersionOnly)
            {
                releases = releases.Take(1).Where(r => IsNewer(r, request.CurrentVersion)).ToList();
            }

            return new ProductUpdateResponse
            {
                ProductUpdates = releases.Select(r => new ProductUpdateDetail
                {
                    Product = r.Product,
                    ReleaseName = r.ReleaseName,
                    ReleaseNote = r.ReleaseNote,
                    MajorVersion = r.MajorVersion,
                    MinorVersion = r.MinorVersion,
                    PatchVersion = r.PatchVersion,
                    PackageHash = Md5(r.File),
                    PackageUri = new Uri(BaseUrl + PackagesRoute.TrimStart('/') + Uri.EscapeDataString(r.File.Name))
                }).ToList()
            };
        }

        private List<Release> ReadReleases()
        {
            var releases = new List<Release>();
            foreach (var sidecar in _folder.EnumerateFiles("*.json"))
            {
                var package = new FileInfo(sidecar.FullName.Substring(0, sidecar.FullName.Length - ".json".Length));
                if (!package.Exists)
                {
                    continue;
                }
                var release = JsonSerializer.DeserializeFromString<Release>(File.ReadAllText(sidecar.FullName));
                release.File = package;
                releases.Add(release);
            }
            return releases;
        }

        private static bool SameVersion(SimpleVersion a, SimpleVersion b)
        {
            return b != null && a.Major == b.Major && a.Minor == b.Minor && a.Patch == b.Patch;
        }

        private static bool IsNewer(Release r, SimpleVersion current)
        {
            if (current == null)
            {
                return true;
            }
            if (r.MajorVersion != current.Major)
            {
                return r.MajorVersion > current.Major;
            }
            if (r.MinorVersion != current.Minor)
            {
                return r.MinorVersion > current.Minor;
            }
            return r.PatchVersion > current.Patch;
        }

        private static string Md5(FileInfo file)
        {
            using (var md5 = MD5.Create())
            using (var stream = file.OpenRead())
            {
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// What a sidecar says about its package.
        /// </summary>
        private class Release
        {
            public string Product { get; set; }
            public string ReleaseName { get; set; }
            public string ReleaseNote { get; set; }
            public int MajorVersion { get; set; }
            public int MinorVersion { get; set; }
            public int PatchVersion { get; set; }
            public SimpleVersion HardwareVersion { get; set; }
            public FileInfo File { get; set; }
        }
    }
}
