/*
 * Command-line lookup: the first argument is the database folder, and each later argument is
 * parsed as an IP address and printed with its city, country, ISO code and coordinates, or as
 * "unknown" when no location comes back.
 */
#nullable enable

using System;
using System.Linq;
using System.Net;
using QuaraNo.Common.GeoIP;

if (args.Length == 0)
{
    Console.WriteLine("usage: GeoLookup <database folder> <IP address>...");
    return;
}
var licenseKey = Environment.GetEnvironmentVariable("GEOLITE2_LICENSE_KEY");
var service = new GeoLite2Service(new GeoLite2Licence { LicenseKey = licenseKey }, args[0])
{
    // Downloads are allowed only when the environment variable holds a non-empty key, and service
    // errors go to standard error.
    AllowDownload = !String.IsNullOrEmpty(licenseKey),
    OnError = exception => Console.Error.WriteLine(exception.Message)
};
foreach (var address in args.Skip(1))
{
    var location = service.GetLocation(IPAddress.Parse(address));
    Console.WriteLine(location == null
        ? $"{address} unknown"
        : $"{address} {location.City}, {location.Country} ({location.IsoCode}) {location.Latitude} {location.Longitude}");
}
