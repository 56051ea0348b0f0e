/*
 * Immutable records for licensing data: a tracking request with machine and contact fields,
 * company details with a blank default, and the LicenseInfo that the response parser deserializes
 * from JSON.
 */
namespace Sydara.Maui.Licensing;

internal sealed record LicenseTrackRequest(
    string MacAddress,
    string SoftType,
    string Company,
    string Email,
    string Phone,
    string Address,
    string Version,
    string Os);

internal sealed record LicenseCompanyInfo(
    string Company,
    string DonViKinhDoanh,
    string Email,
    string Phone,
    string Address)
{
    /// <summary>
    /// One shared instance with every field set to an empty string instead of null.
    /// </summary>
    public static LicenseCompanyInfo Empty { get; } = new("", "", "", "", "");
}

public sealed record LicenseInfo(
    string Company,
    string Address,
    string Email,
    string Phone,
    string MacAddress,
    string SoftType,
    DateTime FirstDate,
    DateTime EndDate,
    bool Stop,
    int PackageType);
