using System.Text.Json;
using Sydara.Audit;
using Sydara.Components.Shared;
using Sydara.Schema;
using Sydara.Services;

namespace Sydara.Tests;

/// <summary>Rules the schema-driven list, edit, view and report screens rest on, through the project's own classes.</summary>
public class EntityScreensTests
{
    private static EntityRow Row(params (string Key, object? Value)[] cells)
    {
        var row = new EntityRow();
        foreach (var (k, v) in cells) row[k] = v;
        return row;
    }

    [Fact]
    public void FixedFiltersParseAsTheRepositoryAppliesThem()
    {
        var f = FixedFilterParser.Parse("Huy:false; LoaiBG:2, Ma:ABC;:x;Bad;Big:5000000000;Rate:1.5")!;
        Assert.Equal(false, f["huy"]);
        Assert.Equal(2, f["LoaiBG"]);
        Assert.Equal("ABC", f["Ma"]);
        Assert.Equal(5000000000L, f["Big"]);
        Assert.Equal(1.5m, f["Rate"]);
        Assert.Equal(5, f.Count);
        Assert.Null(FixedFilterParser.Parse("  "));
        Assert.Equal("KH01", FixedFilterParser.CoerceScalar("KH01"));
    }

    [Fact]
    public async Task ToolbarMetricsAggregateRowsAndExpressions()
    {
        var rows = new[] { Row(("TienHang", "100"), ("PSNo", 50m), ("PSCo", 20m)), Row(("TienHang", 250.5m), ("PSNo", null), ("PSCo", "5")), Row(("TienHang", "")) };
        var values = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase);
        async Task<decimal?> Eval(EntityToolbarMetricDefinition m) => await EntityToolbarMetricEvaluator.EvaluateAsync(m, rows, values, null!, "test");

        var sum = EntityToolbarMetricEvaluator.NormalizeDetailAggregateMetric(new EntityColumn { Name = "TienHang", DetailAggregate = new() });
        Assert.Equal("TienHang", sum.Key);
        Assert.Equal(350.5m, values[sum.Key] = await Eval(sum));
        Assert.Equal(3m, await Eval(new() { Key = "n", Type = "rowCount" }));
        Assert.Equal(25m, await Eval(new() { Key = "d", Type = "sumDiffRows" }));

        values["CK"] = 0.5m;
        Assert.Equal(349.5m, await Eval(new() { Key = "x", Type = "expression", Expression = "TienHang - CK * 2" }));
        Assert.Equal(350.5m, await Eval(new() { Key = "y", Type = "expression", Expression = "[TienHang] + [Unknown]" }));
        Assert.Null(await Eval(new() { Key = "z", Type = "expression", Expression = "TienHang / 0" }));
    }

    [Fact]
    public void PrefillIsTakenOnceAsACopy()
    {
        var store = new EntityRowPrefillStore();
        var master = Row(("MaKho", "K1"));
        var token = store.Store(master, [Row(("MaHang", "H1"), ("SoLuong", 2))]);
        master["MaKho"] = "K2";

        var payload = store.TakePayload(token);
        Assert.NotNull(payload);
        Assert.Equal("K1", payload!.MasterRow.GetValue("makho"));
        Assert.Equal("H1", Assert.Single(payload.DetailRows).GetValue("MaHang"));
        Assert.Null(store.TakePayload(token));
        Assert.Null(store.TakePayload("unknown"));
    }

    [Fact]
    public void EntityRoutesFollowTheMenuPrefix()
    {
        Assert.Equal("/dm/HangHoa", EntityNavigation.GetListPath(null, "HangHoa"));
        Assert.Equal("/bh/HoaDonBan/new", EntityNavigation.GetEditPath("bh", "HoaDonBan"));
        Assert.Equal("/bh/HoaDonBan/edit/12%2F3", EntityNavigation.GetEditPath("/bh/", "HoaDonBan", " 12/3 "));
        Assert.Equal("/kho/KiemKe/view/7", EntityNavigation.GetViewPath("kho", "KiemKe", "7"));

        Assert.Equal("bh", MasterDetailNav.TryGetPrefixFromUri("https://0.0.0.1/BH/HoaDonBan/edit/5?x=1"));
        Assert.Equal("thuchi", MasterDetailNav.TryGetPrefixFromUri("/thuchi/ThuTienMat/new"));
        Assert.Null(MasterDetailNav.TryGetPrefixFromUri("https://0.0.0.1/dm/HangHoa"));
        Assert.False(MasterDetailNav.IsPrefix("settings"));
    }

    private sealed class CapturingWriter : IAuditLogWriter
    {
        public List<AuditLogEntry> Entries { get; } = [];
        public Task WriteAsync(AuditLogEntry entry, CancellationToken cancellationToken = default)
        {
            Entries.Add(entry);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task SaveAuditRecordsMasterAndDetailsAsTheHistoryReadsThem()
    {
        var master = new EntitySchema { EntityKey = "HoaDonBan", PrimaryKey = "ID1", Columns = [new() { Name = "ID1" }, new() { Name = "MaKH" }, new() { Name = "GhiChu" }] };
        var detail = new EntitySchema { EntityKey = "HoaDonBanCT", PrimaryKey = "ID", Columns = [new() { Name = "ID" }, new() { Name = "MaHang" }, new() { Name = "SoLuong" }] };
        var writer = new CapturingWriter();

        await EntitySaveAudit.WriteMasterDetailAsync("HoaDonBan", master, detail, Row(("ID1", "HD01"), ("MaKH", "KH1"), ("GhiChu", "")),
            [Row(("ID", 1), ("MaHang", "H1"), ("SoLuong", 3)), Row()], "insert", writer);
        await EntitySaveAudit.WriteMasterDetailAsync("HoaDonBan", master, detail, Row(("MaKH", "KH1")), [], "insert", writer);

        var entry = Assert.Single(writer.Entries);
        Assert.Equal("HD01", entry.PrimaryKey);
        Assert.Equal("insert", entry.Action);
        var data = JsonSerializer.Deserialize<AuditData>(entry.PayloadJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal("KH1", data.Info["MaKH"].ToString());
        Assert.False(data.Info.ContainsKey("GhiChu"));
        Assert.Equal("3", Assert.Single(data.Items)["SoLuong"].ToString());
    }

    [Fact]
    public void TypedCellReadsAndFormColumns()
    {
        var row = Row(("Qty", "12"), ("Name", " A "), ("Bad", "x"));
        Assert.Equal(12, row.GetValue<int>("Qty", 0));
        Assert.Equal("A", row.GetValue<string>("name", ""));
        Assert.Equal(-1, row.GetValue<int>("Bad", -1));
        Assert.Null(row.GetValue<decimal?>("Missing", null));

        var schema = new EntitySchema { Columns = [new() { Name = "Ma" }, new() { Name = "TenHienThi", Persist = false }] };
        Assert.Equal(["Ma", "TenHienThi"], schema.EnumerateFormColumns(true).Select(c => c.Name));
        Assert.Equal(["Ma"], EntityFormColumns.EnumerateFormColumns(schema, requirePhysicalBinding: true).Select(c => c.Name));
    }
}
