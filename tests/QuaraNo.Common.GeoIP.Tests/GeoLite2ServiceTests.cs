/*
 * Tests GeoLite2Service against data files copied into a fresh temp folder for each test. They
 * cover city lookups, falling back to the country database, reporting errors through OnError while
 * returning null, opening files added later with UpdateDatabases, and refusing downloads without a
 * license key.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace QuaraNo.Common.GeoIP.Tests;

public class GeoLite2ServiceTests
{
    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>
    /// Each call creates a new, randomly named folder with only the listed files, so a test decides
    /// which databases exist; with no arguments the folder is empty.
    /// </summary>
    public static string NewFolder(params string[] files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        foreach (var file in files)
        {
            File.Copy(DataFile(file), Path.Combine(folder, file));
        }
        return folder;
    }

    [Fact]
    public void GetLocationReadsCityDatabase()
    {
        var service = new GeoLite2Service(new GeoLite2Licence(), NewFolder(GeoLite2Service.GeoLite2CityFilename, GeoLite2Service.GeoLite2CountryFilename));

        var london = service.GetLocation(IPAddress.Parse("81.2.69.160"))!;
        var stockholm = service.GetLocation(IPAddress.Parse("2001:db8::1"))!;

        Assert.Equal(("London", "United Kingdom", "GB", 51.5142, -0.0931), (london.City, london.Country, london.IsoCode, london.Latitude, london.Longitude));
        Assert.Equal(("Stockholm", "Sweden", "SE", 59.3294, 18.0686), (stockholm.City, stockholm.Country, stockholm.IsoCode, stockholm.Latitude, stockholm.Longitude));
    }

    [Fact]
    public void GetLocationFallsBackToCountryDatabase()
    {
        var service = new GeoLite2Service(new GeoLite2Licence(), NewFolder(GeoLite2Service.GeoLite2CountryFilename));

        var location = service.GetLocation(IPAddress.Parse("81.2.69.160"))!;

        // With only the country database, country and ISO code are filled, while city and
        // coordinates stay null.
        Assert.Equal((null, "United Kingdom", "GB", null, null), (location.City, location.Country, location.IsoCode, location.Latitude, location.Longitude));
    }

    [Fact]
    public void GetLocationReportsErrorsAndReturnsNull()
    {
        var errors = new List<Exception>();
        var service = new GeoLite2Service(new GeoLite2Licence(), NewFolder(GeoLite2Service.GeoLite2CityFilename)) { OnError = errors.Add };
        var empty = new GeoLite2Service(new GeoLite2Licence(), NewFolder()) { OnError = errors.Add };

        // The city database gives no result for this address, so the lookup returns null and
        // exactly one error is reported, with a message naming the address.
        Assert.Null(service.GetLocation(IPAddress.Parse("8.8.8.8")));
        Assert.Contains("8.8.8.8", Assert.Single(errors).Message);
        // An empty folder returns null without reporting anything, which is why the error count is
        // still one.
        Assert.Null(empty.GetLocation(IPAddress.Parse("81.2.69.160")));
        Assert.Single(errors);
    }

    [Fact]
    public void UpdateDatabasesOpensFilesAddedLater()
    {
        var folder = NewFolder();
        var service = new GeoLite2Service(new GeoLite2Licence(), folder);
        Assert.Null(service.GetLocation(IPAddress.Parse("81.2.69.160")));

        // The new file is copied into the same folder the service already uses, and
        // UpdateDatabases lets that service see it.
        File.Copy(DataFile(GeoLite2Service.GeoLite2CityFilename), service.CityDatabasePath);
        service.UpdateDatabases();

        Assert.Equal("London", service.GetLocation(IPAddress.Parse("81.2.69.160"))?.City);
    }

    [Fact]
    public void DownloadNeedsLicenseKey()
    {
        var service = new GeoLite2Service(new GeoLite2Licence(), NewFolder()) { AllowDownload = true };

        // With downloads allowed but no key, both a direct download and opening the missing city
        // database throw this message.
        Assert.Equal("License is missing", Assert.Throws<Exception>(() => service.DownloadFile(new Uri(GeoLite2Service.GeoLite2CityDatabase), GeoLite2Service.GeoLite2CityFilename)).Message);
        Assert.Equal("License is missing", Assert.Throws<Exception>(() => service.GetCityDatabaseReader(service.CityDatabasePath)).Message);
    }
}
