/*
 * Provides IP geolocation from local GeoLite2 City and Country databases and can fetch missing
 * database files. The two reader properties open their files lazily on first access. When
 * AllowDownload is set and a file is absent, the reader factories call DownloadFile, which adds
 * the licence key to the query, extracts the named database from the returned tar.gz via
 * TarGzDecompress and moves it into Basepath. GetLocation asks the city reader first and falls
 * back to the country reader.
 */
#nullable enable

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using MaxMind.GeoIP2;
using Microsoft.AspNetCore.Http.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace QuaraNo.Common.GeoIP;

public class GeoLite2Service
{
    public const string GeoLite2CityFilename = "GeoLite2-City.mmdb";
    public const string GeoLite2CountryFilename = "GeoLite2-Country.mmdb";
    public const string GeoLite2CityDatabase = "https://download.maxmind.com/app/geoip_download?edition_id=GeoLite2-City&suffix=tar.gz";
    public const string GeoLite2CountryDatabase = "https://download.maxmind.com/app/geoip_download?edition_id=GeoLite2-Country&suffix=tar.gz";

    public readonly string Basepath;
    public readonly GeoLite2Licence Licence;

    public GeoLite2Service(GeoLite2Licence license, string basepath)
    {
        Licence = license;
        Basepath = basepath;
    }

    /// <summary>
    /// When false, the reader factories only open files already in Basepath and never go to the
    /// network.
    /// </summary>
    public virtual bool AllowDownload { get; set; }

    public virtual string CityDatabasePath => Path.GetFullPath(Path.Combine(Basepath, GeoLite2CityFilename));

    public virtual string CountryDatabasePath => Path.GetFullPath(Path.Combine(Basepath, GeoLite2CountryFilename));

    private DatabaseReader? _CityReader;

    /// <summary>
    /// Uses a double-checked lock so concurrent first calls build one reader. A null result from a
    /// missing file is not cached, so each later access tries again, including another download.
    /// </summary>
    public virtual DatabaseReader? CityReader
    {
        get
        {
            if (_CityReader == null)
            {
                lock (this)
                {
                    if (_CityReader == null)
                    {
                        _CityReader = GetCityDatabaseReader(CityDatabasePath);
                    }
                }
            }
            return _CityReader;
        }
    }

    private DatabaseReader? _CountryReader;

    public virtual DatabaseReader? CountryReader
    {
        get
        {
            if (_CountryReader == null)
            {
                lock (this)
                {
                    if (_CountryReader == null)
                    {
                        _CountryReader = GetCountryDatabaseReader(CountryDatabasePath);
                    }
                }
            }
            return _CountryReader;
        }
    }

    public delegate void ErrorAction(Exception exception);

    /// <summary>
    /// Receives any exception that GetLocation catches, since GetLocation itself returns null
    /// instead of throwing.
    /// </summary>
    public ErrorAction? OnError;

    /// <summary>
    /// A city match fills every field. A country match leaves City, Latitude and Longitude null. If
    /// neither reader exists, the result is null. Any exception, including one from the city
    /// lookup, goes to OnError and skips the country fallback.
    /// </summary>
    public GeoLocationModel? GetLocation(IPAddress address)
    {
        try
        {
            var city = CityReader?.City(address);
            if (city != null)
            {
                return new GeoLocationModel
                {
                    Country = city.Country.Name,
                    IsoCode = city.Country.IsoCode,
                    Latitude = city.Location.Latitude,
                    Longitude = city.Location.Longitude,
                    City = city.City.Name
                };
            }
            var country = CountryReader?.Country(address);
            if (country != null)
            {
                return new GeoLocationModel
                {
                    Country = country.Country.Name,
                    IsoCode = country.Country.IsoCode
                };
            }
        }
        catch (Exception ex)
        {
            OnError?.Invoke(ex);
        }
        return null;
    }

    public virtual FileInfo? DownloadFile(System.Uri downloadUri, string filename)
    {
        // Checked before any request, so a missing key fails fast rather than producing an
        // unauthenticated download.
        if (String.IsNullOrEmpty(Licence?.LicenseKey))
        {
            throw new Exception("License is missing");
        }
        // Parses the existing query and flattens multi-valued keys into separate pairs, so
        // edition_id and suffix are kept and license_key is appended after them.
        var queryBuilder = new QueryBuilder(
            Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(downloadUri.Query)
            .SelectMany(x => x.Value, (col, value) => new KeyValuePair<string, string>(col.Key, value)).ToList());
        queryBuilder.Add("license_key", Licence.LicenseKey);
        // Rebuilds the address from scheme, host, port and path plus the new query string,
        // replacing the original query rather than adding to it.
        var downloadUriWithKey = new System.Uri(downloadUri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped) + queryBuilder.ToQueryString().ToString());

        var tarFile = downloadUriWithKey.DownloadFile();
        if (tarFile == null)
        {
            return null;
        }
        var tar = new TarGzDecompress();
        // Returns a temporary file holding only the matching entry, or null when the archive has
        // no entry with that name.
        return tar.ExtractFileFromTar(tarFile, filename);
    }

    /// <summary>
    /// Replaces both readers from the current files. A download happens only when AllowDownload is
    /// set and a file is absent, so existing files are reopened rather than refreshed.
    /// </summary>
    public virtual void UpdateDatabases()
    {
        _CityReader = GetCityDatabaseReader(CityDatabasePath);
        _CountryReader = GetCountryDatabaseReader(CountryDatabasePath);
    }

    public virtual DatabaseReader? GetCityDatabaseReader(string destination)
    {
        if (AllowDownload && !File.Exists(destination))
        {
            var url = new System.Uri(GeoLite2CityDatabase);
            var file = DownloadFile(url, GeoLite2CityFilename);
            // An empty or failed extraction is ignored, so the existence check below returns null.
            if (file != null && file.Length > 0)
            {
                // Moves the temporary extracted file into place under Basepath.
                File.Move(file.FullName, destination);
            }
        }
        if (!File.Exists(destination))
        {
            return null;
        }
        return new DatabaseReader(destination);
    }

    public virtual DatabaseReader? GetCountryDatabaseReader(string destination)
    {
        // Follows the same pattern as the city factory, but uses the Country edition and filename.
        if (AllowDownload && !File.Exists(destination))
        {
            var url = new System.Uri(GeoLite2CountryDatabase);
            var file = DownloadFile(url, GeoLite2CountryFilename);
            if (file != null && file.Length > 0)
            {
                File.Move(file.FullName, destination);
            }
        }
        if (!File.Exists(destination))
        {
            return null;
        }
        return new DatabaseReader(destination);
    }
}
