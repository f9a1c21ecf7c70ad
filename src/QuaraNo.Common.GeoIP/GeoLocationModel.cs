/*
 * Carries one lookup result. Only city-database matches set City, Latitude and Longitude.
 */
#nullable enable

namespace QuaraNo.Common.GeoIP;

public class GeoLocationModel
{
    public string? City { get; set; }

    public string? Country { get; set; }

    public string? IsoCode { get; set; }

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }
}
