/*
 * Shows and edits a single company-information record for an authorized user on the settings
 * route. On initialization the first dbo.CompanyInfo row by ID is read through
 * CompanyPageRepository. Its ID is kept in _id and its text columns are copied into _values under
 * the names listed in _fields. SaveAsync reads those entries back through GetValue, writes them
 * all to the same ID, then shows a localized success message. Saving needs an earlier load that
 * found a row, because _id stays 0 otherwise.
 */
using Sydara.Components.Shared;
using Sydara.Initialize;
using Sydara.Resources;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Sydara.Components.Pages.Admin;

[Authorize]
[Route("/settings/company")]
public partial class CompanyPage : ComponentBase
{
    /// <summary>
    /// Field names used as dictionary keys; they match the column and property names copied in
    /// LoadAsync and read in SaveAsync.
    /// </summary>
    private readonly string[] _fields = ["Company", "Address", "Email", "Tel", "MST", "SoTKNH", "TenNganHang"];
    /// <summary>
    /// Keys compare ignoring case, so "email" and "Email" reach the same entry; values may be null
    /// when the database column is NULL.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    private int _id;
    private bool _loading;

    [Inject] private IStringLocalizer<SharedResource> L { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private AppDatabase AppDb { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Missing keys and null values both come back as "", so the save arguments never carry null.
    /// </summary>
    private string GetValue(string field) => _values.TryGetValue(field, out var v) ? v ?? "" : "";

    private async Task LoadAsync()
    {
        // The finally block clears the flag even when the query throws.
        _loading = true;
        try
        {
            var row = await CompanyPageRepository.LoadAsync(AppDb);
            // When the table is empty nothing is set, _id stays 0 and every GetValue call yields
            // "".
            if (row is not null)
            {
                _id = row.ID;
                _values["Company"] = row.Company;
                _values["Address"] = row.Address;
                _values["Email"] = row.Email;
                _values["Tel"] = row.Tel;
                _values["MST"] = row.MST;
                _values["SoTKNH"] = row.SoTKNH;
                _values["TenNganHang"] = row.TenNganHang;
            }
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task SaveAsync()
    {
        // Zero means no row was loaded, so there is nothing to update and no message is shown.
        if (_id <= 0)
            return;

        await CompanyPageRepository.SaveAsync(AppDb, new CompanyPageRepository.CompanyInfoSaveArgs
        {
            ID = _id,
            Company = GetValue("Company"),
            Address = GetValue("Address"),
            Email = GetValue("Email"),
            Tel = GetValue("Tel"),
            MST = GetValue("MST"),
            SoTKNH = GetValue("SoTKNH"),
            TenNganHang = GetValue("TenNganHang")
        });

        // The message is shown once ExecuteAsync returns, whatever number of rows the UPDATE
        // touched.
        Snackbar.Add(L["CompanyInfo_Updated"], Severity.Success);
    }
}

internal static class CompanyPageRepository
{
    internal sealed class CompanyInfoRow
    {
        public int ID { get; set; }
        public string? Company { get; set; }
        public string? Address { get; set; }
        public string? Email { get; set; }
        public string? Tel { get; set; }
        public string? MST { get; set; }
        public string? SoTKNH { get; set; }
        public string? TenNganHang { get; set; }
    }

    /// <summary>
    /// Reads only the lowest-ID row; other rows in the table are never shown or updated by this
    /// page.
    /// </summary>
    public const string SelectTop =
        "SELECT TOP 1 ID, Company, Address, Email, Tel, MST, SoTKNH, TenNganHang FROM dbo.CompanyInfo ORDER BY ID";

    public const string Update =
        """
        UPDATE dbo.CompanyInfo
        SET Company = @Company,
            Address = @Address,
            Email = @Email,
            Tel = @Tel,
            MST = @MST,
            SoTKNH = @SoTKNH,
            TenNganHang = @TenNganHang
        WHERE ID = @ID
        """;

    public static async Task<CompanyInfoRow?> LoadAsync(AppDatabase appDb)
    {
        // Each call opens and disposes its own connection; the string argument is passed to
        // CreateConnection.
        await using var conn = appDb.CreateConnection("companyInfoLoad");
        await conn.OpenAsync();
        return await conn.QueryFirstOrDefaultAsync<CompanyInfoRow>(SelectTop);
    }

    internal sealed class CompanyInfoSaveArgs
    {
        public int ID { get; init; }
        /// <summary>
        /// Properties default to "" so an unset field is written as an empty string rather than
        /// NULL.
        /// </summary>
        public string Company { get; init; } = "";
        public string Address { get; init; } = "";
        public string Email { get; init; } = "";
        public string Tel { get; init; } = "";
        public string MST { get; init; } = "";
        public string SoTKNH { get; init; } = "";
        public string TenNganHang { get; init; } = "";
    }

    public static async Task SaveAsync(AppDatabase appDb, CompanyInfoSaveArgs args)
    {
        await using var conn = appDb.CreateConnection("companyInfoSave");
        await conn.OpenAsync();
        await conn.ExecuteAsync(Update, args);
    }
}
