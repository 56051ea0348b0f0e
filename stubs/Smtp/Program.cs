// Stand-in SMTP server (no mail can leave this machine): listens on 127.0.0.1 and stores each
// message it receives as <folder>/<time>-<n>.eml. Usage: Sydara.Smtp [port=2525] [folder=.data/mail]
using System.Buffers;
using System.Net;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

var port = args.Length > 0 ? int.Parse(args[0]) : 2525;
var folder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(".data", "mail"));
Directory.CreateDirectory(folder);

var options = new SmtpServerOptionsBuilder()
    .ServerName("localhost")
    .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, port)))
    .Build();
var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new FileMessageStore(folder));
Console.WriteLine($"SMTP stand-in on 127.0.0.1:{port}, messages in {folder}");
await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);

sealed class FileMessageStore(string folder) : MessageStore
{
    private int _count;

    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        var path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Interlocked.Increment(ref _count)}.eml");
        await File.WriteAllBytesAsync(path, buffer.ToArray(), cancellationToken);
        // Answers OK to every message and only saves it; real servers relay mail.
        return SmtpResponse.Ok;
    }
}
