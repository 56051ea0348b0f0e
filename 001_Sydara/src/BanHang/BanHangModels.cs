using Sydara.Schema;

namespace Sydara.BanHang;

    /// <summary>
    /// Một dòng chọn từ dg_Sel_ChuongTrinhKhuyenMai: Id1, LoaiKMai, Id2, TenKmV.
    /// </summary>
    public sealed record ChuongTrinhKhuyenMaiPick(string Id1, string LoaiKMai, string Id2, string TenKmV);

    /// <summary>
    /// Kết quả nhập đơn hàng bán: header-level raw và detail raw.
    /// </summary>
    public sealed record DonHangBanImportOutcome(EntityRow MergeMasterFull, IReadOnlyList<EntityRow> SourceDetailRows);
