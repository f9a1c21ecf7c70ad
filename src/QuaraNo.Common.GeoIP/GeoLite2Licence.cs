/*
 * Carries download credentials and edition names; DownloadFile requires a non-empty LicenseKey.
 */
#nullable enable

namespace QuaraNo.Common.GeoIP;

public class GeoLite2Licence
{
    public int? AccountID { get; set; }

    public string? LicenseKey { get; set; }

    public string EditionIDs { get; set; } = "GeoLite2-ASN GeoLite2-City GeoLite2-Country";
}
