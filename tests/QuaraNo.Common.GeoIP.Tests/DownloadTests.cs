/*
 * Tests downloading and extracting end to end. A gzipped tar holding a text file and the test city
 * database is served by a local HttpListener, fetched with DownloadFile and unpacked with
 * TarGzDecompress. The extracted file must keep the archive's modification time and must then
 * answer a city lookup.
 */
#nullable enable

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Xunit;

namespace QuaraNo.Common.GeoIP.Tests;

public class DownloadTests
{
    /// <summary>
    /// Every tar entry gets this timestamp, so the test can check that extraction carries it over
    /// to the extracted file.
    /// </summary>
    private static readonly DateTime ModTime = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static byte[] MakeTarGz()
    {
        using var memory = new MemoryStream();
        // ToArray runs only after this using block ends, so the tar and gzip trailers are written
        // first.
        using (var tar = new TarOutputStream(new GZipOutputStream(memory), Encoding.UTF8))
        {
            foreach (var (name, data) in new[] { ("GeoLite2-City_20260101/COPYRIGHT.txt", Encoding.UTF8.GetBytes("test")), ("GeoLite2-City_20260101/GeoLite2-City.mmdb", File.ReadAllBytes(GeoLite2ServiceTests.DataFile(GeoLite2Service.GeoLite2CityFilename))) })
            {
                var entry = TarEntry.CreateTarEntry(name);
                entry.Size = data.Length;
                entry.ModTime = ModTime;
                tar.PutNextEntry(entry);
                tar.Write(data, 0, data.Length);
                tar.CloseEntry();
            }
        }
        return memory.ToArray();
    }

    [Fact]
    public void DownloadsAndExtractsDatabase()
    {
        // Port 0 makes the OS pick a free port, and the listener is stopped so HttpListener can
        // take that port for its prefix.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var prefix = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var tarGz = MakeTarGz();
        Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                // Every other path gets a 404, which lets the test check that DownloadFile returns
                // null.
                if (context.Request.Url!.AbsolutePath == "/GeoLite2-City.tar.gz")
                {
                    context.Response.OutputStream.Write(tarGz);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });

        var tarFile = new Uri(prefix + "GeoLite2-City.tar.gz").DownloadFile()!;
        // This name differs in case from the entry and leaves out the archive's top folder, so the
        // match must be on the file name, ignoring case.
        var extracted = new TarGzDecompress().ExtractFileFromTar(tarFile, "geolite2-city.MMDB")!;

        Assert.Null(new Uri(prefix + "missing").DownloadFile());
        Assert.Null(new TarGzDecompress().ExtractFileFromTar(tarFile, GeoLite2Service.GeoLite2CountryFilename));
        Assert.Equal(ModTime, extracted.LastWriteTimeUtc);
        var folder = GeoLite2ServiceTests.NewFolder();
        extracted.MoveTo(Path.Combine(folder, GeoLite2Service.GeoLite2CityFilename));
        Assert.Equal("London", new GeoLite2Service(new GeoLite2Licence(), folder).GetLocation(IPAddress.Parse("81.2.69.160"))?.City);
    }
}
