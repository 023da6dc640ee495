using System.Net;
using System.Net.Sockets;

namespace EvraTec.Tests;

/// <summary>
/// Servidor HTTP mínimo em 127.0.0.1 para os testes: serve o conteúdo de cada caminho e responde 404 aos outros.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files;

    public TestServer(Dictionary<string, byte[]> files)
    {
        _files = files;
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public List<string> Requests { get; } = new();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            lock (Requests)
            {
                Requests.Add(context.Request.RawUrl!);
            }

            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
