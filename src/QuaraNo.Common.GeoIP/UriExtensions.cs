/*
 * Downloads a URI into a new, randomly named file in the temp folder by blocking on the async HTTP
 * calls, and returns null for a non-success status.
 */
#nullable enable

using System;
using System.IO;
using System.Net.Http;

namespace QuaraNo.Common.GeoIP;

public static class UriExtensions
{
    public static FileInfo? DownloadFile(this Uri uri)
    {
        using var client = new HttpClient();
        using var response = client.GetAsync(uri).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        var file = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        using (var output = new FileStream(file.FullName, FileMode.Create))
        {
            response.Content.CopyToAsync(output).GetAwaiter().GetResult();
        }
        // The FileInfo was created before the file existed, so Refresh is needed for Length and
        // timestamps to match the written content.
        file.Refresh();
        return file;
    }
}
