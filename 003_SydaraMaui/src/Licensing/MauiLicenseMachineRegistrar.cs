/*
 * Reports this machine to the licence server and turns the reply into a LicenseInfo. The posted
 * request combines the machine id, the SoftType setting, this assembly's version, the OS
 * description and contact fields from the lowest-ID dbo.CompanyInfo row. The class is registered
 * as a singleton and AppDatabase as scoped, so LoadCompanyAsync opens a scope of its own for that
 * one query. A failed read only logs a warning and sends empty fields, while error statuses and
 * cancellation reach the caller.
 */
using System.Net.Http.Json;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Sydara.Maui.Licensing;

/// <summary>
/// Reports this machine to the licence server named by License:TrackUrl and returns the licence it
/// answers (LicenseApiResponseParser); null when no licence server is configured.
/// </summary>
public sealed class MauiLicenseMachineRegistrar
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _config;
    private readonly Sydara.Device.IClientMachineId _machineId;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MauiLicenseMachineRegistrar> _logger;

    public MauiLicenseMachineRegistrar(
        IHttpClientFactory httpClientFactory,
        IConfiguration config,
        Sydara.Device.IClientMachineId machineId,
        IServiceScopeFactory scopeFactory,
        ILogger<MauiLicenseMachineRegistrar> logger)
    {
        _httpClientFactory = httpClientFactory;
        _config = config;
        _machineId = machineId;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task<LicenseInfo?> TrackLicenseIfConfiguredAsync(CancellationToken cancellationToken)
    {
        var trackUrl = _config["License:TrackUrl"];
        if (string.IsNullOrWhiteSpace(trackUrl))
        {
            return null;
        }

        var company = await LoadCompanyAsync(cancellationToken).ConfigureAwait(false);
        var request = new LicenseTrackRequest(
            _machineId.Value,
            _config["License:SoftType"] ?? "Sydara",
            company.Company,
            company.Email,
            company.Phone,
            company.Address,
            typeof(MauiLicenseMachineRegistrar).Assembly.GetName().Version?.ToString() ?? "",
            System.Runtime.InteropServices.RuntimeInformation.OSDescription);

        using var response = await _httpClientFactory.CreateClient("License")
            .PostAsJsonAsync(trackUrl, request, cancellationToken).ConfigureAwait(false);
        // Only successful replies get parsed; any other status throws HttpRequestException to the
        // caller.
        response.EnsureSuccessStatusCode();
        // Whitespace is trimmed first and then any surrounding double quotes, so a body sent as a
        // JSON string such as "AB12" reaches the parser as AB12.
        return LicenseApiResponseParser.Parse((await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim().Trim('"'));
    }

    private async Task<LicenseCompanyInfo> LoadCompanyAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await using var connection = scope.ServiceProvider.GetRequiredService<Sydara.Initialize.AppDatabase>().CreateConnection("licenseCompanyInfo");
            // Dapper maps the columns to the tuple by position; an empty table gives the default
            // tuple of nulls, which the ?? below turn into empty strings.
            var row = await connection.QueryFirstOrDefaultAsync<(string? Company, string? Email, string? Tel, string? Address)>(
                new CommandDefinition("SELECT TOP 1 Company, Email, Tel, Address FROM dbo.CompanyInfo ORDER BY ID", cancellationToken: cancellationToken)).ConfigureAwait(false);
            return new LicenseCompanyInfo(row.Company ?? "", row.Company ?? "", row.Email ?? "", row.Tel ?? "", row.Address ?? "");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Company info for the licence request could not be read.");
            return LicenseCompanyInfo.Empty;
        }
    }
}
