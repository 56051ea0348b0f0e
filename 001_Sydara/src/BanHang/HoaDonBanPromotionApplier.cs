using System.Globalization;
using Sydara.Schema;

namespace Sydara.BanHang;

/// <summary>
/// Engine áp dụng khuyến mại vào hoá đơn bán hàng.
/// <list type="number">
///   <item>Nhánh KM hoá đơn: đúng 1 dòng KM ⇒ ghi <c>CK</c> (%) hoặc <c>TienCKMaster</c> (số tiền) vào master.</item>
///   <item>Nhánh KM mã hàng: lọc KH theo MaHang + (dmMulti ⇒ MaDVT == DVT-mặt-hàng) + LoaiGC;
///         fallback khi LoaiGC mặt hàng rỗng chỉ so MaHang, rồi set giá/CK từ metric số lượng hoặc thành tiền.</item>
///   <item>Nhánh KM tặng hàng: nhóm KM giữ nguyên thứ tự KH; gộp SL mặt hàng; tiêu thụ nhóm tuần tự
///         (<c>SLHangKM &lt;= SLHang</c>), gộp quà theo MaHang rồi ghi vào hàng KM hiện có/append.</item>
/// </list>
/// </summary>
internal static class HoaDonBanPromotionApplier
{
    private static CultureInfo Iv => CultureInfo.InvariantCulture;

    /// <summary>
    /// VB <c>KMTienMax</c> — master chưa có TienHang thì cộng dồn từ detail.
    /// </summary>
    internal static decimal ResolveTienHang(EntityRow master, IReadOnlyList<EntityRow> details)
    {
        var tongHang = master.GetDecimal("TienHang");
        if (tongHang.HasValue && tongHang.Value != 0m)
        {
            return tongHang.Value;
        }

        return details.Sum(r => r.GetDecimal("TienHang") ?? 0m);
    }

    /// <summary>
    /// VB — đúng 1 rule trong dsKMHD ⇒ ghi vào master:
    /// <list type="bullet">
    ///   <item>STCK=False ⇒ <c>CK</c> (%), <c>STTien=False</c></item>
    ///   <item>STCK=True  ⇒ <c>TienCKMaster</c> (số tiền), <c>STTien=True</c></item>
    /// </list>
    /// Trường còn lại được xoá rỗng.
    /// ≥ 2 rule hoặc rule không có giá trị dương ⇒ giữ nguyên master.
    /// </summary>
    internal static void ApplyKmHoaDon(EntityRow master, IReadOnlyList<PromoDictRow> discountLines)
    {
        if (discountLines is null || discountLines.Count != 1)
        {
            return;
        }

        var row = discountLines[0];
        var stck = row.Flag("STCK");
        // STCK=False: chỉ đọc CK (%), KHÔNG đọc TienCK.
        if (!stck && row.Number("CK") > 0m)
        {
            master.SetValue("CK", row.Number("CK").ToString(Iv));
            master.SetValue("STTien", false);
            master.SetValue("TienCKMaster", "");
            return;
        }

        if (stck && row.Number("TienCK") > 0m)
        {
            master.SetValue("TienCKMaster", row.Number("TienCK").ToString(Iv));
            master.SetValue("STTien", true);
            master.SetValue("CK", "");
        }
    }

    /// <summary>
    /// VB — áp KM mã hàng lên từng dòng chi tiết không phải hàng KM:
    /// <list type="bullet">
    ///   <item>UpdateGia ⇒ cột giá ← <c>GiaBan</c> của rule, <c>Field3</c> ← <c>ID2</c></item>
    ///   <item>UpdateCK ⇒ <c>CK</c> (%) của rule nếu &gt; 0 (<c>STCK=false</c>); nếu không thì quy đổi
    ///         <c>TienCK</c> ra % của <c>TienHang</c> dòng (<c>STCK=true</c>).</item>
    /// </list>
    /// ApDungPhanDoan chỉ apply khi giá trị metric (số lượng/thành tiền) và mặt hàng khớp rule.
    /// </summary>
    internal static void ApplyKmMaHang(IReadOnlyList<EntityRow> detailLines, IReadOnlyList<PromoDictRow> khRows, HoaDonBanPromotionOptions opts)
    {
        var dmMulti = opts.QuanLyMultiDvt;

        foreach (var row in detailLines)
        {
            if (!row.GetBool("KhuyenMai", false))
            {
                var dvtItem = row.GetValue("MaDVT", "");
                var maHang = row.GetValue("MaHang", "");
                var loaigcItem = row.GetValue("LoaiGC", "");
                // A rule passes when MaHang matches, its MaDVT is blank or equals the line unit
                // (only under multi-unit), and its LoaiGC is blank or equals the line's.
                var match = FilterKhRows(khRows, dmMulti, maHang, dvtItem, loaigcItem).ToArray();
                // With no match and a blank line LoaiGC, retry on MaHang alone, dropping the unit
                // and price-type gates.
                if (match.Length == 0 && string.IsNullOrEmpty(loaigcItem.Trim()))
                {
                    match = khRows.Where(r => MaHangMatches(r.Text("MaHang", ""), maHang)).ToArray();
                }

                if (match.Length == 0)
                {
                    continue;
                }

                // Every matching rule is applied in order, so a later rule overwrites price and CK
                // set by an earlier one.
                foreach (var kh in match)
                {
                    var apDungPhanDoan = kh.Flag("ApDungPhanDoan");
                    var tuGiaTri = kh.Number("TuGiaTri");
                    var denGiaTri = kh.Number("DenGiaTri");
                    var dvtKh = kh.Text("MaDVT", "");
                    var loaigcKh = kh.Text("LoaiGC", "");
                    var colApDungGt = kh.Text("ColApDungGT", "");
                    var metricValue = RowMetric(row, colApDungGt);

                    if (kh.Flag("UpdateGia"))
                    {
                        if (apDungPhanDoan)
                        {
                            var dvtOk = !dmMulti || string.Equals(dvtItem.Trim(), dvtKh.Trim(), StringComparison.OrdinalIgnoreCase);
                            // DenGiaTri of zero means no upper bound; e.g. TuGiaTri 10, DenGiaTri
                            // 0 accepts any metric from 10 up.
                            var tierOk = metricValue >= tuGiaTri && (metricValue <= denGiaTri || denGiaTri == 0m);
                            // Unlike FilterKhRows, a whitespace-only rule LoaiGC counts as blank
                            // here because it is trimmed first.
                            var loaiOk = string.Equals(loaigcItem.Trim(), loaigcKh.Trim(), StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(loaigcKh.Trim());
                            if (!dvtOk || !tierOk || !loaiOk)
                            {
                                // A failed tier skips both the price and the CK update for this
                                // rule, not just the price.
                                continue;
                            }
                        }

                        var giaBan = kh.Number("GiaBan");
                        row.SetString(opts.PriceColumnName, giaBan.ToString(Iv));
                        row.SetString("Field3", kh.Text("ID2", ""));
                    }

                    // The CK update runs even when UpdateGia was skipped, and has its own tier
                    // check that omits LoaiGC.
                    if (!kh.Flag("UpdateCK"))
                    {
                        continue;
                    }

                    decimal ck;
                    decimal tien;
                    if (!apDungPhanDoan)
                    {
                        tien = kh.Number("TienCK");
                        ck = kh.Number("CK");
                    }
                    else
                    {
                        // Cùng DVT (khi quản lý đa DVT) và metric nằm trong khoảng bậc ⇒ pass, còn lại ⇒ skip.
                        var dvtOk = !dmMulti || string.Equals(dvtItem.Trim(), dvtKh.Trim(), StringComparison.OrdinalIgnoreCase);
                        var tierOk = metricValue >= tuGiaTri && (metricValue <= denGiaTri || denGiaTri == 0m);
                        if (!dvtOk || !tierOk)
                        {
                            continue;
                        }

                        tien = kh.Number("TienCK");
                        ck = kh.Number("CK");
                    }

                    var tienHang = row.GetDecimal("TienHang").GetValueOrDefault();
                    // A positive percent wins over an amount; if both are zero the line's CK stays
                    // as it was.
                    if (ck > 0)
                    {
                        row.SetString("STCK", "false");
                        row.SetString("CK", ck.ToString(Iv));
                    }
                    else if (tien > 0 && tienHang > 0)
                    {
                        // Quy đổi TienCK sang % của TienHang dòng.
                        var percent = tien / tienHang * 100m;
                        row.SetString("STCK", "true");
                        row.SetString("CK", percent.ToString(Iv));
                    }
                }
            }
        }
    }

    private static IEnumerable<PromoDictRow> FilterKhRows(IReadOnlyList<PromoDictRow> khRows, bool dmMulti, string maHang, string dvtItem, string loaigcItem)
    {
        foreach (var r in khRows)
        {
            var rowMa = r.Text("MaHang", "");
            if (!MaHangMatches(rowMa, maHang))
            {
                continue;
            }

            var dvtKh = r.Text("MaDVT", "");
            // A rule with blank MaDVT matches any unit; the unit gate applies only when multi-unit
            // is on.
            if (dmMulti && !string.IsNullOrWhiteSpace(dvtKh) && !string.Equals(dvtItem.Trim(), dvtKh.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var loaigcRow = r.Text("LoaiGC", "");
            // Only an empty rule LoaiGC is a wildcard here; whitespace fails unless the line has
            // the same trimmed value.
            var loaiOk = string.Equals(loaigcItem.Trim(), loaigcRow.Trim(), StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(loaigcRow);
            if (!loaiOk)
            {
                continue;
            }

            yield return r;
        }
    }

    /// <summary>
    /// So khớp mã hàng của rule với mã hàng trên dòng chi tiết (bỏ khoảng trắng, không phân biệt hoa thường).
    /// </summary>
    private static bool MaHangMatches(string ruleMaHang, string lineMaHang)
    {
        return string.Equals((ruleMaHang ?? "").Trim(), (lineMaHang ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Chỉ số ngưỡng KH: cột <c>ColApDungGT</c> của rule, mặc định số lượng (<c>SoLuong</c>).</summary>
    private static decimal RowMetric(EntityRow row, string colApDungGt)
    {
        var key = string.IsNullOrWhiteSpace(colApDungGt) ? "SoLuong" : colApDungGt.Trim();
        return row.GetDecimal(key) ?? 0m;
    }

    /// <summary>
    /// Áp KM tặng hàng: xử lý từng nhóm <c>NhomKM</c> một lần, tách dòng điều kiện và dòng quà (<c>KMai</c>).
    /// </summary>
    internal static void ApplyKmTangHang(
        MasterPromotionApplyContext ctx,
        IReadOnlyList<PromoDictRow> dataTable,
        HoaDonBanPromotionOptions? opts = null)
    {
        // Quantities are shared across all groups, so a pack consumed by an earlier group is no
        // longer available to later ones.
        var qtyList = BuildAggregatedEligibleQty(ctx.DetailRows)
            .Select(kv => new ItemTemp(kv.Key, kv.Value))
            .ToList();

        var seenNhom = new HashSet<int>();
        foreach (var rIter in dataTable)
        {
            // Group numbers are rounded to int, so 1.4 and 1 fall in the same group.
            var n = (int)Math.Round(rIter.Number("NhomKM"));
            if (seenNhom.Contains(n))
            {
                continue;
            }

            var dtNhomKM = dataTable.Where(r => Math.Round(r.Number("NhomKM")) == n).ToList();
            if (dtNhomKM.Count == 0)
            {
                continue;
            }

            var dtNhomRule = dtNhomKM.Where(r => !r.Flag("KMai")).ToList();
            var dtHangKM = dtNhomKM.Where(r => r.Flag("KMai")).ToList();
            // Each group runs once, in the order its first row appears in dataTable.
            seenNhom.Add(n);

            ConsumeForTangHang(dtNhomRule, dtHangKM, qtyList, ctx, opts);
        }
    }

    /// <summary>
    /// Tổng số lượng các dòng không phải hàng KM, gộp theo MaHang.
    /// </summary>
    private static Dictionary<string, decimal> BuildAggregatedEligibleQty(List<EntityRow> detailLines)
    {
        var out_ = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var emittedMa = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in detailLines)
        {
            var ma = row.GetValue("MaHang", "").Trim();
            // Each MaHang is summed once; codes whose total is zero or below are left out so they
            // cannot meet any condition.
            if (string.IsNullOrWhiteSpace(ma) || row.GetBool("KhuyenMai", false) || emittedMa.Contains(ma))
            {
                continue;
            }

            // Tích luỹ ALL non-KM rows cùng MaHang, KHÔNG phân biệt DVT.
            var soLuongSum = detailLines
                .Where(r => !r.GetBool("KhuyenMai", false)
                            && string.Equals(r.GetValue("MaHang", "").Trim(), ma, StringComparison.OrdinalIgnoreCase))
                .Sum(r => r.GetDecimal("SoLuong") ?? 0m);

            if (soLuongSum <= 0m)
            {
                continue;
            }

            emittedMa.Add(ma);
            out_[ma] = soLuongSum;
        }

        return out_;
    }

    /// <summary>
    /// VB <c>dsKMHD</c> UPDATE / APPEND approach: quà gộp by MaHang upsert vào dòng KM hiện có;
    /// chỉ append mới khi không có dòng KM cho mã quà đó.
    /// </summary>
    private static void ConsumeForTangHang(
        IReadOnlyList<PromoDictRow> dtNhomKm,
        IReadOnlyList<PromoDictRow> dtHangKm,
        List<ItemTemp> qtyList,
        MasterPromotionApplyContext ctx,
        HoaDonBanPromotionOptions? opts)
    {
        // Gộp quà trước khi ghi để tránh duplicate dòng KM khi 1 nhóm có nhiều rule quà trùng MaHang
        // hoặc tiêu thụ được nhiều pack.
        var giftByMaHang = new Dictionary<string, GiftTotals>(StringComparer.OrdinalIgnoreCase);

        // Loops while every condition can still be met, so each full pack adds one set of gifts;
        // e.g. 7 bought with a need of 3 gives 2 packs, leaving 1.
        while (TryConsumePack(dtNhomKm, qtyList))
        {
            foreach (var hsKm in dtHangKm)
            {
                var maHang = hsKm.Text("MaHang", "").Trim();
                if (string.IsNullOrWhiteSpace(maHang))
                {
                    continue;
                }

                var qua = hsKm.Number("SoLuong");
                var tenHang = hsKm.Text("TenHang", "");
                var dvt = hsKm.Text("DVT", "");

                if (!giftByMaHang.TryGetValue(maHang, out var totals))
                {
                    giftByMaHang[maHang] = totals = new GiftTotals();
                }

                totals.SoLuong += qua;
                if (!string.IsNullOrWhiteSpace(tenHang))
                {
                    totals.TenHang = tenHang;
                }

                if (!string.IsNullOrWhiteSpace(dvt))
                {
                    totals.Dvt = dvt;
                }
            }
        }

        // Runs after all packs so each gift code yields one line with the total quantity.
        foreach (var (mhGift, totals) in giftByMaHang)
        {
            var soLuong = totals.SoLuong;
            if (soLuong <= 0m)
            {
                continue;
            }

            var tenHang2 = string.IsNullOrWhiteSpace(totals.TenHang) ? mhGift : totals.TenHang;
            // Only the first existing promotion line for the code is updated; its quantity is
            // replaced, not added to.
            var existing = ctx.DetailRows.FirstOrDefault(r =>
                string.Equals(r.GetValue("MaHang", "").Trim(), mhGift, StringComparison.OrdinalIgnoreCase) &&
                r.GetBool("KhuyenMai", false));

            if (existing is null)
            {
                // Row mới full KM defaults khi HĐ chưa có dòng KM cho MaHang này.
                var row = new EntityRow();
                row["MaHang"] = mhGift;
                row["MaBienThe"] = mhGift;
                row["TenHang2"] = tenHang2;
                row["KhuyenMai"] = "true";
                row.SetString("CK", "0");
                row.SetString("TienCK", "0");
                row.SetString("CK2", "0");
                row.SetString("TienCK2", "0");
                row.SetString("SoLuong", soLuong.ToString(Iv));
                row.SetString("GiaBan", "0");
                row.SetString("GiaTruoc", "0");
                row.SetString("ThanhTien", "0");
                row.SetString("TienHang", "0");
                row.SetString("GhiChu", "Hàng khuyến mãi");
                row.SetString("STCK", "false");
                row.SetString("MaDVT", totals.Dvt);
                row.SetString("TenQuyCach", "");
                ctx.AppendDetailRow(row);
                continue;
            }

            // Only SoLuong changes on an existing line; name and unit stay as they were.
            existing.SetString("SoLuong", soLuong.ToString(Iv));
            if (opts?.PatchMoneyAfterQtyChange == true)
            {
                var tienHang = Math.Round(soLuong * (existing.GetDecimal(opts.PriceColumnName) ?? 0m), 2, MidpointRounding.AwayFromZero);
                var thanhTien = tienHang - (existing.GetDecimal("TienCK") ?? 0m) - (existing.GetDecimal("TienCK2") ?? 0m);
                existing.SetString("TienHang", tienHang.ToString(Iv));
                existing.SetString("ThanhTien", thanhTien.ToString(Iv));
            }
        }
    }

    private static bool TryConsumePack(
        IReadOnlyList<PromoDictRow> dtNhomKm,
        List<ItemTemp> qtyList)
    {
        // Mọi dòng điều kiện của nhóm phải đủ số lượng thì mới trừ; thiếu một dòng ⇒ không tiêu thụ gì.
        var matched = new List<(ItemTemp Qty, decimal NeedQty)>();
        foreach (var rKhuyenMai in dtNhomKm)
        {
            var needHang = rKhuyenMai.Text("MaHang", "").Trim();
            var needSl = rKhuyenMai.Number("SoLuong");
            // Takes the first entry with enough stock; a condition with SoLuong zero or below
            // always passes when the code exists.
            var qty = qtyList.FirstOrDefault(t => MaHangMatches(t.MaHang, needHang) && t.SoLuong >= needSl);
            if (qty is null)
            {
                return false;
            }

            // Nothing is subtracted until every condition is found, so a failed pack leaves
            // qtyList untouched.
            matched.Add((qty, needSl));
        }

        if (!matched.Any(t => t.NeedQty > 0m))
        {
            return false;
        }

        // If two conditions name the same code, each is checked against the full stock, so the
        // subtraction can go below zero.
        foreach (var (qty, needQty) in matched)
        {
            qty.SoLuong -= needQty;
        }

        return true;
    }

    /// <summary>
    /// Danh sách <c>MaBienThe</c> khác nhau của các dòng chi tiết, nối bằng <c>|</c>; VB <c>MaHangJoin(hsHangHoa)</c>.
    /// </summary>
    internal static string BuildMaHangJoinParameter(IEnumerable<EntityRow> detailLines)
    {
        var distinct = detailLines
            .Select(r => r.GetValue("MaBienThe", "").Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        var line = string.Join("|", distinct);
        if (!string.IsNullOrWhiteSpace(line))
        {
            return line;
        }

        return "";
    }

    /// <summary>
    /// VB <c>MaLoaiKhuyenMai(cmbLoaiKM.SelectedText)</c>: bỏ khoảng trắng hai đầu; rỗng ⇒ <c>null</c> (không lọc).
    /// </summary>
    internal static string? NormalizeLoaiKm(string raw)
    {
        var trimmed = raw.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    internal static List<PromoDictRow> ToPromoRows(IEnumerable<object> rows)
    {
        var list = new List<PromoDictRow>();
        foreach (var item in rows)
        {
            if (item is null)
            {
                continue;
            }

            var d = MapToPromoDict(item);
            if (d is not null)
            {
                list.Add(new PromoDictRow(d));
            }
        }

        return list;
    }

    internal static Dictionary<string, object?>? MapToPromoDict(object o)
    {
        if (o is IDictionary<string, object?> dict)
        {
            return dict.ToDictionary(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase);
        }

        // Key comparison becomes case-insensitive; duplicate keys differing only by case throw.
        if (o is IEnumerable<KeyValuePair<string, object?>> kvs)
        {
            return kvs.ToDictionary(k => k.Key, k => (object?)k.Value, StringComparer.OrdinalIgnoreCase);
        }

        // Any other object is dropped by ToPromoRows rather than failing.
        return null;
    }

    private sealed class ItemTemp
    {
        /// <summary>Số lượng trong <c>qtyList</c> keyed by MaHang.</summary>
        public string MaHang { get; }

        /// <summary>
        /// Mutable vì <see cref="TryConsumePack"/> trừ dần qua nhiều vòng pack trong <c>while</c>.
        /// </summary>
        public decimal SoLuong { get; set; }

        public ItemTemp(string maHang, decimal soLuong)
        {
            MaHang = maHang;
            SoLuong = soLuong;
        }
    }

    /// <summary>Tổng quà theo <c>MaHang</c> trong một lần áp KM tặng hàng — gộp trùng mã.</summary>
    private sealed class GiftTotals
    {
        public decimal SoLuong { get; set; }

        public string TenHang { get; set; } = "";

        public string Dvt { get; set; } = "";
    }
}
