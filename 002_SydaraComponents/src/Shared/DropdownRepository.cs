/*
 * Holds the SQL text behind the dropdown option lists and one lookup that runs a query itself.
 * Each list query aliases a key column as Code and a display column as Label (HoaDonBanCongNo uses
 * Name instead), and extra columns come along for multi-field bindings. Queries that take named
 * parameters (@maBG, @MaKH, @code, and @loaiBg once appended) need callers to pass matching
 * property names to Dapper.
 */
using Sydara.Initialize;

using Dapper;

namespace Sydara.Components.Shared;

/// <summary>
/// Reusable SQL helpers shared by dropdown editor families:
/// grid editors and wrappers.
/// </summary>
internal static class DropdownRepository
{
    /// <summary>
    /// ISNULL turns a null SuDung into 0, so only rows explicitly marked 1 are listed.
    /// </summary>
    public const string BangGiaActive =
        "SELECT Code=MaBG, Label=TenBG_V, MaBGMacDinh FROM dbo.S00T_DMGiaBan_Info WHERE ISNULL(SuDung, 0) = 1";

    public const string BoPhan =
        "SELECT Code = t.MaBoPhan, Label = t.TenBoPhan_V, t.MaBoPhan, t.TenBoPhan_V, t.LoaiBP, t.BPCha, t.Field1 FROM dbo.S00T_BoPhan t WHERE ISNULL(t.Stop, 0) = 0";

    public const string ChiPhi =
        "SELECT Code = t.MaPhi, Label = t.TenPhi_V, t.MaPhi, t.TenPhi_V, t.LoaiPhi, t.NhomPhi, t.TienPhi FROM dbo.S00T_ChiPhi t WHERE ISNULL(t.Huy, 0) = 0";

    /// <summary>
    /// Code and Expression share one expression: Note trimmed, or ListCode when Note is null, empty
    /// or only spaces. For example, a Note of three spaces trims to an empty string, NULLIF makes
    /// that NULL, and ListCode is used.
    /// </summary>
    public const string CongThuc =
        """
        SELECT
            Code = CAST(COALESCE(NULLIF(LTRIM(RTRIM(Note)), ''), ListCode) AS nvarchar(max)),
            Label = CAST(ListName AS nvarchar(255)),
            Expression = CAST(COALESCE(NULLIF(LTRIM(RTRIM(Note)), ''), ListCode) AS nvarchar(max))
        FROM dbo.sys_List
        WHERE ListType = 'cboPosCongThuc'
        ORDER BY SapXep, RowID
        """;

    public const string DonViTinh =
        "SELECT Code=MaDVT, Label=TenDVT FROM dbo.S00T_DonViTinh WHERE isnull(Huy, 0) = 0";

    public const string HangHoa =
        """
        SELECT  Code=coalesce(g.MaHangPrimary,h.MaHang), Label = h.TenHang_V
            ,MaBienThe=coalesce(g.MaHang,h.MaHang), MaHang=h.MaHang
            ,h.DVT
            ,TenDVT=coalesce(dvt.TenDVT,h.DVT)
            ,GiaBan= CASE WHEN ISNULL(h.MoHinhGia,0) <> 0 then  coalesce(g.Gia2,gp.Gia2,0) ELSE coalesce(g.Gia1,gp.Gia1,0) END
            ,GiaDVTCW = ISNULL(g.Gia2,0)
            ,GiaDVTCB = ISNULL(g.Gia1,0)
        FROM dbo.S00T_HangHoa h
            LEFT JOIN (
                SELECT MaHang,MaHangPrimary,MaDVT,Gia1,Gia2
                FROM dbo.S00T_DMGiaBan_Item
                WHERE MaBG = @maBG AND ISNULL(Huy, 0) = 0
            ) g ON (h.MaHang = g.MaHang AND h.DVT = g.MaDVT)
            LEFT JOIN (
                select MaHang,MaDVT,Gia1,Gia2
                    from dbo.S00T_DMGiaBan_Item
                    WHERE MaHang=MaHangPrimary AND MaBG = @maBG AND ISNULL(Huy, 0) = 0
            ) AS gp ON (h.MaHang = gp.MaHang AND g.MaHang IS NULL)
            LEFT JOIN dbo.S00T_DonViTinh dvt WITH(NOLOCK) ON h.DVT = dvt.MaDVT
        """;

    public const string HinhThucThanhToan =
        "SELECT Code=Ma, Label=Ten_V FROM dbo.S00T_HinhThucTT";

    public const string HoaDonBanCongNo =
        """
        SELECT Code = ID1,
               Name = ID2,
               TienHD = TongThanhToan,
               TienCL = TienConNo,
               SoSeri,
               SoHoaDon,
               NgayHoaDon,
               MaDA,
               MaHopDong
        FROM dbo.S10T_CongNoCT_PhaiThu
        WHERE MaKH = @MaKH
          AND LoaiCT IN ('HDBH', 'TraHangNCC', 'CNDK')
          AND HetNo = 0
        """;

    public const string Kho =
        "SELECT Code=MaKho, Label=TenKho_V, KhoMacDinh FROM dbo.S00T_DMKho WHERE ISNULL(Huy, 0) = 0";

    public const string LoaiCn =
        "SELECT Code=Ma, Label=Ten_V FROM dbo.S00T_LoaiCN";

    public const string LoaiPhieuChi =
        "SELECT Code = t.Ma, Label = t.Ten_V, t.Ma, t.Ten_V, t.Loai FROM dbo.S00T_LoaiPhieuThuChi t WHERE t.Loai = N'Chi'";

    public const string LoaiPhieuThu =
        "SELECT Code = t.Ma, Label = t.Ten_V, t.Ma, t.Ten_V, t.Loai FROM dbo.S00T_LoaiPhieuThuChi t WHERE t.Loai = N'Thu'";

    public const string NhanVien =
        "SELECT Code=MaKH, Label=TenKH_V, DienThoai, DiaChi FROM dbo.S00T_KhachHang WHERE IsNV = 1 and isnull(Huy, 0) = 0";

    public const string NhomHang =
        "SELECT Code=MaNhom, Label=TenNhom_V FROM dbo.S00T_NhomHang WHERE isnull(Huy, 0) = 0";

    public const string NhomKh =
        "SELECT Code=MaNhom, Label=TenNhom_V FROM dbo.S00T_NhomKH WHERE isnull(Huy, 0) = 0";

    public const string TheVip =
        "SELECT Code = t.MaThe, Label = t.TenThe_V, t.TenThe_V, t.MaThe2, t.LoaiThe, t.TenKH, t.DiaChi, t.DienThoai, t.MucChietKhau, t.DiemTichLuy FROM dbo.S07T_TheVip t WHERE ISNULL(t.SuDung, 0) = 1";

    public const string ThueSuat =
        "SELECT Code = t.MaThue, Label = t.TenThue_V, t.MaThue, t.TenThue_V, t.TenThue_E, t.GiaTri FROM dbo.S00T_ThueSuat t";

    public const string TrangThaiCt =
        """
        SELECT
            Code = CAST(ListCode AS nvarchar(255)),
            Label = CAST(ListName AS nvarchar(255)),
            MaMau = CAST(MaMau AS nvarchar(255))
        FROM dbo.sys_List
        WHERE ListType = 'cboTrangThaiCT'
        """;

    /// <summary>
    /// Both sides are trimmed, so a stored ' A ' matches a passed 'A'. Only the first matching
    /// row's MaMau is returned.
    /// </summary>
    public const string TrangThaiCtColorByCode =
        """
        SELECT TOP 1 CAST(MaMau AS nvarchar(255))
        FROM dbo.sys_List
        WHERE ListType = 'cboTrangThaiCT'
          AND LTRIM(RTRIM(CAST(ListCode AS nvarchar(255)))) = LTRIM(RTRIM(@code))
        """;

    /// <summary>
    /// The filter is appended as text after BangGiaActive's WHERE clause, so the caller must then
    /// also pass a loaiBg parameter.
    /// </summary>
    public static string BuildBangGiaActiveSql(bool filterLoaiBg) => filterLoaiBg
        ? BangGiaActive + " and LoaiBG = @loaiBg"
        : BangGiaActive;

    /// <summary>Looks up <c>MaMau</c> for given <c>sys_List.ListCode</c> from shared <see cref="TrangThaiCt"/> list. Null if not found.</summary>
    public static async Task<string?> ResolveTrangThaiColorByCodeAsync(AppDatabase appDb, string code)
    {
        // The connection is disposed asynchronously when the method returns.
        await using var conn = appDb.CreateConnection("resolveTrangThaiColor");
        await conn.OpenAsync();

        // The anonymous property name binds @code. ExecuteScalarAsync yields the first column of
        // the first row, and null when no row matches.
        return await conn.ExecuteScalarAsync<string?>(TrangThaiCtColorByCode, new
        {
            code,
        });
    }
}
