// Stand-in for the vendor's demo database download server (no network here): serves on 127.0.0.1 what
// the desktop app's DemoDatabaseSetupService reads, under the same paths as the real host:
//   GET /dbsources/pos/pos_db.json      the catalog (lines "DisplayName=file|Category")
//   GET /dbsources/pos/sydara_demo.7z   a 7z archive holding sydara_demo.mdf
// The archive is made at start: sydara_demo.mdf is an empty database in the SQL Server stand-in's file
// format (stubs/SqlServer makes it), which that stand-in attaches; the app's migrator then fills it.
// Usage: Sydara.DemoServer [port=5081]
using System.Text;
using Sydara.Stubs.SqlServer;

const string Name = "sydara_demo";
var port = args.Length > 0 ? int.Parse(args[0]) : 5081;

var work = Directory.CreateTempSubdirectory("sydara-demo-");
using (var engine = new Engine(new ServerSettings { DataFolder = work.FullName }))
    engine.CreateDatabase(Name);
var archive = SevenZip.Store(Name + ".mdf", File.ReadAllBytes(Path.Combine(work.FullName, Name + ".sqlite")));
work.Delete(recursive: true);

var app = WebApplication.Create();
app.MapGet("/dbsources/pos/pos_db.json", () => Results.Text($"# Sydara demo databases (stand-in)\nSydara Demo={Name}|POS\n"));
app.MapGet($"/dbsources/pos/{Name}.7z", () => Results.File(archive, "application/x-7z-compressed"));
app.Urls.Add($"http://127.0.0.1:{port}");
app.Start();
Console.WriteLine($"Demo download stand-in on http://127.0.0.1:{port}/dbsources/pos/ (catalog pos_db.json, archive {Name}.7z, {archive.Length} bytes)");
app.WaitForShutdown();

/// <summary>Writes a 7z archive of one file, stored uncompressed (coder "Copy"), as 7zFormat.txt lays it out.</summary>
static class SevenZip
{
    public static byte[] Store(string fileName, byte[] data)
    {
        var h = new MemoryStream();
        h.WriteByte(0x01);                                                   // Header
        h.WriteByte(0x04);                                                   // MainStreamsInfo
        h.WriteByte(0x06); Num(h, 0); Num(h, 1); h.WriteByte(0x09); Num(h, data.Length); h.WriteByte(0x00); // PackInfo
        h.WriteByte(0x07); h.WriteByte(0x0B); Num(h, 1); h.WriteByte(0);     // UnPackInfo, one folder, not external
        Num(h, 1); h.WriteByte(0x01); h.WriteByte(0x00);                     // one coder: id size 1, id 00 = Copy
        h.WriteByte(0x0C); Num(h, data.Length);                              // unpacked size
        h.WriteByte(0x0A); h.WriteByte(1); h.Write(BitConverter.GetBytes(Crc(data))); // CRC of the folder
        h.WriteByte(0x00);                                                   // end UnPackInfo
        h.WriteByte(0x08); h.WriteByte(0x00);                                // SubStreamsInfo: one stream per folder
        h.WriteByte(0x00);                                                   // end StreamsInfo
        var name = Encoding.Unicode.GetBytes(fileName + "\0");
        h.WriteByte(0x05); Num(h, 1);                                        // FilesInfo, one file
        h.WriteByte(0x11); Num(h, name.Length + 1); h.WriteByte(0); h.Write(name); // names, not external
        h.WriteByte(0x00); h.WriteByte(0x00);                                // end FilesInfo, end Header
        var header = h.ToArray();

        var start = new byte[20];
        BitConverter.GetBytes((ulong)data.Length).CopyTo(start, 0);          // next header offset (after the data)
        BitConverter.GetBytes((ulong)header.Length).CopyTo(start, 8);
        BitConverter.GetBytes(Crc(header)).CopyTo(start, 16);
        var o = new MemoryStream();
        o.Write([(byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C, 0, 4]);
        o.Write(BitConverter.GetBytes(Crc(start)));
        o.Write(start);
        o.Write(data);
        o.Write(header);
        return o.ToArray();
    }

    // 7z NUMBER: first byte 0xFF, then the value as 8 little-endian bytes.
    static void Num(Stream s, long value) { s.WriteByte(0xFF); s.Write(BitConverter.GetBytes((ulong)value)); }

    static uint Crc(byte[] bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
        }
        return ~crc;
    }
}
