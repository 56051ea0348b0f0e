/*
 * Backs an edit form for a card record whose fields are held in Model as strings. On create it
 * fills in default values once, during initialization. After that, an edit to the default points,
 * the accumulated points or the card type triggers a database lookup that rewrites MucChietKhau
 * from the discount-band table.
 */
using Sydara.Components.Views.EditView;
using Sydara.Initialize;
using Sydara.Schema;
using Microsoft.AspNetCore.Components;
using Dapper;
using System.Globalization;

namespace Sydara.Components.TheVip
{
    public partial class TheVipEditView
    {
        [Parameter, EditorRequired] public EntitySchema Schema { get; set; } = null!;
        [Parameter, EditorRequired] public EntityRow Model { get; set; } = null!;
        [Parameter] public bool IsCreate { get; set; }
        [Parameter] public RenderFragment? RightHeaderContent { get; set; }
        [Parameter] public RenderFragment? ActionsContent { get; set; }

        [Inject] private AppDatabase AppDb { get; set; } = null!;

        protected override void OnInitialized()
        {
            // Defaults apply only when creating; an existing row keeps its loaded values.
            if (IsCreate)
            {
                Model["SuDung"] = "true";
                Model["HeSoQuyDoiDiem"] = "1";
                Model["HeSoQuyDoiDiem_SoDiem"] = "1";
                Model["DiemTichLuy"] = "0";
                Model["SoDiemMacDinh"] = "0";
                Model["MucChietKhau"] = "0";
                Model["NgayTao"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Model["NgayPhatHanh"] = DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss");
                // Expiry falls on 31 December five years after the current year.
                Model["NgayHetHan"] = new DateTime(DateTime.Now.Year + 5, 12, 31).ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        private async Task OnFieldChangedAsync(string columnName)
        {
            // Column names match case-insensitively; changes to any other column leave the
            // discount untouched.
            if (string.Equals(columnName, "SoDiemMacDinh", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnName, "DiemTichLuy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(columnName, "LoaiThe", StringComparison.OrdinalIgnoreCase))
            {
                await RecalculateChietKhauAsync();
            }
        }

        private async Task RecalculateChietKhauAsync()
        {
            var loaiThe = Model.GetValue("LoaiThe", "").Trim();
            var soDiemStr = Model.GetValue("SoDiemMacDinh", "0");
            var tichLuyStr = Model.GetValue("DiemTichLuy", "0");
            // A failed parse leaves the value at 0, so an empty or unreadable points field counts
            // as zero.
            decimal.TryParse(soDiemStr, out decimal soDiem);
            decimal.TryParse(tichLuyStr, out decimal tichLuy);
            var totalDiem = soDiem + tichLuy;

            await using var conn = AppDb.CreateConnection();
            await conn.OpenAsync();
            // Bands are half-open, so a total of 200 matches a band from 200 to 300 but not one
            // from 100 to 200. A row for this card type wins over a row with no type, and MaCK
            // breaks ties.
            const string sql = """
                SELECT TOP 1 ChietKhau
                FROM dbo.S07T_KhaiBaoMucChietKhau
                WHERE @Diem >= TuGiaTri AND @Diem < DenGiaTri
                  AND (MaLoaiThe = @LoaiThe OR ISNULL(MaLoaiThe, '') = '')
                ORDER BY CASE WHEN MaLoaiThe = @LoaiThe THEN 0 ELSE 1 END, MaCK
                """;
            var ck = await conn.QueryFirstOrDefaultAsync<decimal?>(sql, new { Diem = totalDiem, LoaiThe = loaiThe });
            // With no matching band the discount becomes 0.
            Model["MucChietKhau"] = (ck ?? 0m).ToString(CultureInfo.InvariantCulture);
        }
    }
}
