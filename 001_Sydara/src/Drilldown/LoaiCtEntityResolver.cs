namespace Sydara.Drilldown;

/// <summary>
/// Map sys_CtTheoDoi.LoaiCT to schema EntityKey and current cold menu/edit address.
/// </summary>
public static class LoaiCtEntityResolver
{
	/// <summary>
	/// Returns EntityKey for known LoaiCT codes; null when not mapped.
	/// </summary>
	public static string? TryResolveEntityKey(string? loaiCt)
	{
		// Codes are trimmed and upper-cased first, so " hdbh " maps to "hoadonban".
		return Normalize(loaiCt) switch
		{
			"HDBH" => "hoadonban",
			"HDBLE" => "hoadonle",
			"KHTRAHANG" => "trahangkh",
			"HDMH" or "HDMUA" or "HOADONMUAHANG" or "HDM" => "hoadonmua",
			"TRAHANGNCC" or "PHIEUTRAHANGMUA" => "trahangmua",
			"TTH" => "ThuKhachHang",
			"TTK" => "ThuTienMat",
			"TCN" => "ThuChungTu",
			"CTH" => "ChiNcc",
			"CTK" => "ChiTienMat",
			"CCN" => "ChiChungTu",
			_ => null
		};
	}

	/// <summary>
	/// Return menu id for known entity keys; null when unknown.
	/// </summary>
	public static string? TryResolveMenuId(string? entityKey)
	{
		// Entity keys are lower-cased first, so "ThuKhachHang" from the code map matches
		// "thukhachhang" here.
		return (entityKey ?? "").Trim().ToLowerInvariant() switch
		{
			"hoadonban" or "trahangkh" or "hoadonle" or "donhangban" or "trahangban" => "bh",
			"hoadonmua" or "donhangmua" or "trahangmua" => "mh",
			"chuyenkho" or "xuatkho" or "nhapkho" => "kho",
			"thuchungtu" or "chichungtu" or "thutienmat" or "chitienmat" or "nganquy"
				or "thukhachhang" or "chincc" => "thuchi",
			"loaithevip" or "thevip" or "khaibaomucchietkhau" or "khuyenmaihoadon"
				or "khuyenmaimahang" or "khuyenmaitanghang" => "km",
			_ => null
		};
	}

	/// <summary>
	/// Build cold-row edit URL from LoaiCT + primary key.
	/// </summary>
	public static string? TryBuildEditPath(string? loaiCt, string? primaryKey)
	{
		// A blank primary key gives no link.
		string? pk = (primaryKey ?? "").Trim();
		if (pk.Length == 0)
		{
			return null;
		}

		string? entityKey = TryResolveEntityKey(loaiCt);
		if (string.IsNullOrWhiteSpace(entityKey))
		{
			return null;
		}

		string? menuId = TryResolveMenuId(entityKey);
		if (string.IsNullOrWhiteSpace(menuId))
		{
			return null;
		}

		// For "HDBH" and key "12/3", the result is "/bh/hoadonban/edit/12%2F3".
		return $"/{menuId}/{Uri.EscapeDataString(entityKey)}/edit/{Uri.EscapeDataString(pk)}";
	}

	private static string Normalize(string? loaiCt)
	{
		return (loaiCt ?? "").Trim().ToUpperInvariant();
	}
}
