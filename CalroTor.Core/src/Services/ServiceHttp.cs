/*
 * Shared HTTP plumbing for network services. It builds clients with redirects and cookies
 * disabled, automatic decompression on, and pooled connections recycled every two minutes. It adds
 * JSON and no-cache request headers and user-agent values, and it buffers response bodies under a
 * byte limit, throwing ResponseTooLargeException when the limit is exceeded.
 */
using System.Net;
using System.Net.Http.Headers;

namespace CalroTor.Core.Services;

/// <summary>Small shared client-pool and response guards used by network-backed services.</summary>
internal static class ServiceHttp
{
    /// <summary>
    /// The client timeout is infinite, so only connectTimeout and the caller's cancellation token
    /// bound a request.
    /// </summary>
    public static HttpClient CreateClient(TimeSpan connectTimeout, bool useProxy = true, IWebProxy? proxy = null) => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false, UseCookies = false, UseProxy = useProxy, Proxy = proxy,
        AutomaticDecompression = DecompressionMethods.All, ConnectTimeout = connectTimeout,
        PooledConnectionLifetime = TimeSpan.FromMinutes(2)
    }) { Timeout = Timeout.InfiniteTimeSpan };

    public static void SetJsonHeaders(HttpRequestMessage request)
    {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    public static void AddUserAgent(HttpRequestMessage request, IReadOnlyList<ProductInfoHeaderValue> userAgent)
    {
        foreach (var value in userAgent)
            request.Headers.UserAgent.Add(value);
    }

    /// <summary>Reads a stream in bounded chunks, failing before or during buffering when exceeding the configured limit.</summary>
    public static async Task<byte[]> ReadLimitedAsync(HttpContent content, int sizeLimit, CancellationToken cancellationToken)
    {
        // A declared Content-Length over the limit fails before any body is read; when no length
        // is declared, this check is skipped.
        if (content.Headers.ContentLength > sizeLimit)
            throw new ResponseTooLargeException();
        await using var response = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var read = await response.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0)
                return buffer.ToArray();
            // The limit is checked per chunk against the running total. With a limit of 10000, an
            // 8192-byte chunk followed by a 2000-byte chunk throws, since 10192 exceeds 10000.
            if (buffer.Length + read > sizeLimit)
                throw new ResponseTooLargeException();
            buffer.Write(chunk, 0, read);
        }
    }
}

internal sealed class ResponseTooLargeException : Exception;
