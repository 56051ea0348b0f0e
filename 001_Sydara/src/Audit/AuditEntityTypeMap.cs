using System;
using System.Collections.Generic;

namespace Sydara.Audit;
/// <summary>
/// Duy trì bảng ánh xạ từ <see cref="AuditLogEntry.EntityKey" /> sang Type.
/// </summary>
/// <remarks>
/// <para>
/// Mã được chọn theo phạm vi module (cùng phạm trù nghiệp vụ dùng block liên tiếp), ví dụ hệ thống dưới 100,
/// danh mục 101–113, kho 201–207.
/// </para>
/// </remarks>
public static class AuditEntityTypeMap
{
    /// <summary>
    /// Keys compare case-insensitively, so "hoadonban" and "HOADONBAN" find the same type. The
    /// indexer-style initializer lets a repeated key, including one differing only in case,
    /// overwrite the earlier entry instead of throwing. Values need not be unique: UI keys such as
    /// "xuatkho", "nhapkho" and "chuyenkho" all resolve to 201, and "hoadonban" and "hoadonle" both
    /// resolve to 402.
    /// </summary>
    private static readonly Dictionary<string, int> EntityTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Hệ thống
        ["sys_Notify"] = 10,
        ["sys_User"] = 20, ["sys_GroupUser"] = 21, ["sys_List"] = 22, ["sys_ModuleMenu"] = 23, ["sys_Module"] = 24, ["sys_ModuleControl"] = 25,
        ["S00T_HeThong"] = 26,

        // S00T - Danh mục
        ["S00T_DMCongTrinh"] = 101, ["S00T_DMGiaBan_Info"] = 102, ["S00T_DMGiaBan_Item"] = 103,
        ["S00T_DMKho"] = 104, ["S00T_DonViTinh"] = 105, ["S00T_DSDiaChi"] = 106,
        ["S00T_HangHoa"] = 107, ["S00T_KhachHang"] = 108, ["S00T_NhomHang"] = 109,
        ["S00T_NhomKH"] = 110, ["S00T_HangHoa_MaBo"] = 111, ["S00T_LoaiGC"] = 112,
        ["sys_ApprovalPolicies"] = 113,

        // S01 - Kho
        ["S01T_PhieuNXCKho_INFO"] = 201, ["S01T_NhapKho"] = 202, ["S01T_XuatKho"] = 203,
        ["S01T_ChuyenKho"] = 204, ["S01T_DeNghiNhapKho"] = 205, ["S01T_DeNghiXuatKho"] = 206, ["S01T_KiemKeKho"] = 207,
        // S02 - Đóng gói
        ["S02T_PhieuDongGoi_INFO"] = 202,

        // S03 - Mua hàng
        ["S03T_DonDatHangMua_INFO"] = 301, ["S03T_HoaDonMua_INFO"] = 302, ["S03T_PhieuTraHangNCC_INFO"] = 303,

        // S04 - Bán hàng
        ["S04T_DonDatHangBan_Info"] = 401, ["S04T_HOADONBAN_INFO"] = 402, ["S04T_PhieuTraHangKH_INFO"] = 404,

        // S05 - Thu chi
        ["S05T_ThuChiTien"] = 501, ["S05T_ThuTien"] = 502, ["S05T_ChiTien"] = 503,

        // Detail liên quan
        ["S04T_HOADONBAN_ITEM"] = 601, ["S04T_DonDatHangBan_ITEM"] = 602,

        // S10 - Công nợ
        ["S10T_CongNoCT_PhaiThu"] = 901,
        //S04
        ["S04V_SL_DonHangBan"] = 902,
        // Khóa UI (type gửi từ client/import) ánh xạ sang type BE
        ["hoadonban"] = 402,
        ["hoadonle"] = 402,
        ["donhangban"] = 401,
        ["trahangban"] = 404,
        ["hoadonmua"] = 302,
        ["donhangmua"] = 301,
        ["trahangmua"] = 303,
        ["xuatkho"] = 201,
        ["nhapkho"] = 201,
        ["chuyenkho"] = 201,
        ["thuchungtu"] = 501,
        ["thutienmat"] = 501,
    };

    /// <summary>
    /// Canonical mapping từ <b>Topic</b> (spTypeID trong sys_List) sang <b>EntityKey</b>.
    /// <para>
    /// BE dùng bảng này để log Entity ổn định theo nghĩa nghiệp vụ,
    /// dù client gửi topic có thể là con số hoặc mã chuỗi khác nhau giữa các khung.
    /// </para>
    /// <para>
    /// Lưu ý: <b>nhiều Topic có thể dùng chung một EntityKey</b> (ví dụ 201 và 203 cùng "XuatKho").
    /// </para>
    /// </summary>
    private static readonly Dictionary<long, string> EntityKeysByTopic = new()
    {
        /* Master data */
        [101] = "CongTrinh",
        [102] = "BangGia",
        [104] = "Kho",
        [105] = "Dvt",
        [106] = "DiaChi",
        [107] = "HangHoa",
        [108] = "KhachHang",
        [109] = "NhomHang",
        [110] = "NhomKh",

        [201] = "XuatKho",
        [202] = "NhapKho",
        [203] = "XuatKho",
        [204] = "ChuyenKho",

        [301] = "DonHangMua",
        [302] = "HoaDonMua",
        [303] = "TraHangMua",

        [401] = "DonHangBan",
        [402] = "HoaDonBan",
        [404] = "TraHangBan",
        [501] = "ThuChungTu",
        [502] = "ThuTienMat",
        [503] = "ChiTienMat",

        /* Công nợ */
        [901] = "PhaiThu",
    };

    /// <summary>
    /// Tra cứu Type theo EntityKey. Trả null nếu khóa rỗng hoặc không có trong bảng.
    /// </summary>
    public static int? ToEntityType(string entityKey)
    {
        // The null-conditional keeps a null key null, and trimming lets " sys_User " match
        // "sys_User".
        var key = entityKey?.Trim();
        // Empty or whitespace-only keys return null without a lookup.
        if (string.IsNullOrWhiteSpace(key))
            return null;

        // An unknown key yields null, never 0, so callers can tell "not mapped" from a real type.
        return EntityTypes.TryGetValue(key, out int type) ? type : null;
    }

    /// <summary>
    /// Dịch Topic từ sys_List sang EntityKey dùng để ghi audit.
    /// <para>Trả null nếu không có trong bảng.</para>
    /// </summary>
    public static string ToEntityKey(long? topic)
        => topic is long value && EntityKeysByTopic.TryGetValue(value, out var entityKey)
            ? entityKey
            : null;
}
