using System.IO;
using System.Net.Http;

namespace EvraTec.Services;

/// <summary>
/// Descarrega ficheiros por HTTP para o disco, reportando o progresso.
/// </summary>
public sealed class DownloadService
{
    private readonly HttpClient _http = new();

    public async Task DownloadFileAsync(string url, string destinationPath, IProgress<(long received, long? total)> progress, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using FileStream destination = File.Create(destinationPath);
        byte[] buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            progress.Report((received, total));
        }
    }
}
