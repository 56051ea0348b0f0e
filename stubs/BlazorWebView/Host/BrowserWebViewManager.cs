// Stand-in for the platform's WebView2WebViewManager (no MAUI platform here): the served
// Microsoft.AspNetCore.Components.WebView WebViewManager, whose web view is a browser tab. Requests go
// through TryGetResponseContent as WebView2's resource requests do; Blazor's messages travel over a
// WebSocket that the host page's window.external uses (WebView2 injects the same shim). One web view:
// a newer tab takes over from the older one, as a reload would.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.FileProviders;

namespace Sydara.Maui.Host;

public sealed class BrowserWebViewManager : WebViewManager
{
    private const string MessagePath = "/_blazorwebview";
    private const string NavigatePrefix = "__host:navigate:";
    private const string OpenPrefix = "__host:open:";

    private static readonly string HostScript = """
        <script>
        (function () {
            const socket = new WebSocket((location.protocol === "https:" ? "wss://" : "ws://") + location.host + "/_blazorwebview");
            const outgoing = [], incoming = [];
            let receiver = null;
            socket.onopen = () => outgoing.splice(0).forEach(m => socket.send(m));
            socket.onmessage = e => {
                if (e.data.startsWith("__host:navigate:")) { location.href = e.data.substring(16); return; }
                if (e.data.startsWith("__host:open:")) { window.open(e.data.substring(12), "_blank"); return; }
                receiver ? receiver(e.data) : incoming.push(e.data);
            };
            socket.onclose = () => { const ui = document.getElementById("blazor-error-ui"); if (ui) ui.style.display = "block"; };
            window.external = {
                sendMessage: m => socket.readyState === 1 ? socket.send(m) : outgoing.push(m),
                receiveMessage: cb => { receiver = cb; incoming.splice(0).forEach(cb); }
            };
            window.addEventListener("DOMContentLoaded", () => Blazor.start());
        })();
        </script>
        """;

    private readonly Uri _appBaseUri;
    private Channel<string>? _outgoing;

    public BrowserWebViewManager(IServiceProvider services, Uri appBaseUri, IFileProvider fileProvider, string hostPageRelativePath)
        : base(services, Microsoft.AspNetCore.Components.Dispatcher.CreateDefault(), appBaseUri, fileProvider, new JSComponentConfigurationStore(), hostPageRelativePath)
    {
        _appBaseUri = appBaseUri;
    }

    protected override void NavigateCore(Uri absoluteUri) => SendMessage(NavigatePrefix + absoluteUri);

    protected override void SendMessage(string message) => _outgoing?.Writer.TryWrite(message);

    /// <summary>Opens the address in a new tab of the browser that shows the page; false with no page attached.</summary>
    public bool OpenInBrowser(Uri uri) => _outgoing?.Writer.TryWrite(OpenPrefix + uri.AbsoluteUri) == true;

    public async Task HandleRequestAsync(HttpContext context)
    {
        if (context.Request.Path == MessagePath && context.WebSockets.IsWebSocketRequest)
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await RunWebViewAsync(socket, context.RequestAborted);
            return;
        }

        var uri = new Uri(_appBaseUri, context.Request.Path.Value + context.Request.QueryString).ToString();
        var allowFallbackOnHostPage = !Path.HasExtension(context.Request.Path.Value);
        if (!TryGetResponseContent(uri, allowFallbackOnHostPage, out var statusCode, out _, out var content, out var headers))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        await using (content)
        {
            context.Response.StatusCode = statusCode;
            foreach (var (name, value) in headers)
            {
                context.Response.Headers[name] = value;
            }

            if (context.Response.ContentType?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) == true)
            {
                // What WebView2's AddScriptToExecuteOnDocumentCreatedAsync does: the shim runs first.
                var html = await new StreamReader(content).ReadToEndAsync();
                var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                html = head < 0 ? HostScript + html : html.Insert(head + "<head>".Length, HostScript);
                context.Response.Headers.ContentLength = null;
                await context.Response.WriteAsync(html, Encoding.UTF8);
                return;
            }

            await content.CopyToAsync(context.Response.Body);
        }
    }

    private async Task RunWebViewAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        var attached = false;
        var sending = Task.Run(async () =>
        {
            await foreach (var message in outgoing.Reader.ReadAllAsync(CancellationToken.None))
            {
                if (socket.State != WebSocketState.Open)
                {
                    break;
                }

                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }

            if (socket.State == WebSocketState.Open)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "replaced", CancellationToken.None);
            }
        }, CancellationToken.None);

        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    if (!attached)
                    {
                        // The new page takes over the web view in the renderer's queue, so whatever the
                        // previous page's renderer still sends goes to the previous tab, not this one.
                        attached = true;
                        await Dispatcher.InvokeAsync(() => Interlocked.Exchange(ref _outgoing, outgoing)?.Writer.TryComplete());
                    }

                    // A tab that a newer one replaced (a reload) is no longer the web view's page.
                    if (ReferenceEquals(Volatile.Read(ref _outgoing), outgoing))
                    {
                        MessageReceived(_appBaseUri, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    }

                    message.SetLength(0);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The tab went away.
        }
        finally
        {
            Interlocked.CompareExchange(ref _outgoing, null, outgoing);
            outgoing.Writer.TryComplete();
            await sending;
        }
    }
}
