// Stand-in for the vendor's licence server (no network here). It ALWAYS REFUSES: whatever machine posts
// its track request (POST any path, JSON LicenseTrackRequest), it answers the way a server answers a
// refused licence: a signed envelope, base64 of "encrypted|signature|publicKey", whose licence has
// Stop = true and an EndDate in the past. The licence JSON is RSA-encrypted with a private key made at
// start (PKCS#1 type-1 blocks), signed with SHA-256, and sent with that key's public half.
// Usage: Sydara.LicenseServer [port=5090]; the app's setting License:TrackUrl = http://127.0.0.1:PORT/api/license/track
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5090;
using var rsa = RSA.Create(2048);
var key = rsa.ExportParameters(true);
var publicKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(rsa.ExportSubjectPublicKeyInfoPem()));

var app = WebApplication.Create();
app.MapPost("/{**path}", (JsonElement request) =>
{
    string Field(string name) => request.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    var refused = new
    {
        Company = Field("company"), Address = Field("address"), Email = Field("email"), Phone = Field("phone"),
        MacAddress = Field("macAddress"), SoftType = Field("softType"),
        FirstDate = DateTime.Today.AddDays(-1), EndDate = DateTime.Today.AddDays(-1), Stop = true, PackageType = 0,
    };
    var encrypted = Convert.ToBase64String(PrivateEncrypt(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(refused)), key));
    var signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(encrypted), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    Console.WriteLine($"refused machine {refused.MacAddress} ({refused.Company})");
    return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes($"{encrypted}|{signature}|{publicKey}")));
});
Console.WriteLine($"Licence server stand-in (always refuses) on http://127.0.0.1:{port}/api/license/track");
app.Run($"http://127.0.0.1:{port}");

// Raw RSA with the private exponent over PKCS#1 type-1 padded blocks (00 01 FF.. 00 data), the form a
// holder of the public key decrypts.
static byte[] PrivateEncrypt(byte[] data, RSAParameters key)
{
    int size = key.Modulus!.Length, chunk = size - 11;
    var n = new BigInteger(key.Modulus, isUnsigned: true, isBigEndian: true);
    var d = new BigInteger(key.D, isUnsigned: true, isBigEndian: true);
    using var output = new MemoryStream();
    for (var offset = 0; offset < data.Length; offset += chunk)
    {
        var part = data.AsSpan(offset, Math.Min(chunk, data.Length - offset));
        var block = new byte[size];
        block[1] = 1;
        block.AsSpan(2, size - 3 - part.Length).Fill(0xFF);
        part.CopyTo(block.AsSpan(size - part.Length));
        var c = BigInteger.ModPow(new BigInteger(block, isUnsigned: true, isBigEndian: true), d, n).ToByteArray(isUnsigned: true, isBigEndian: true);
        output.Write(new byte[size - c.Length]);
        output.Write(c);
    }
    return output.ToArray();
}
