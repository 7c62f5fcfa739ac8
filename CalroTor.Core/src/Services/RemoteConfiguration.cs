/*
 * The service configuration that the app fetches from the configuration source URLs of the brand
 * settings: the panel and website addresses, the gateway site key, the published Windows release
 * and the node visibility. LoadAsync tries each source in order over HTTPS and keeps the first
 * valid document in the cache folder; LoadForStartupAsync falls back to that cached copy when no
 * source answers, and marks the result IsCached. CreatePanelClient builds the panel client from
 * the addresses, or returns null when the panel address is missing or not HTTPS.
 */
using System.Text.Json;
using CalroTor.Core.Models;

namespace CalroTor.Core.Services;

public sealed record RemoteConfiguration(
    Uri? PanelUrl,
    Uri? WebsiteUrl,
    string? GatewaySiteKey,
    WindowsRelease? WindowsUpdate,
    NodeVisibility? NodeVisibility)
{
    internal const int SizeLimit = 64 * 1024;

    public PanelClient? CreatePanelClient(IReadOnlyList<System.Net.Http.Headers.ProductInfoHeaderValue> userAgent)
        => PanelUrl is { } gateway ? new PanelClient(gateway, WebsiteUrl ?? gateway, userAgent) : null;

    /// <summary>Throws ConfigurationInvalid for anything but a JSON object of the expected shape.</summary>
    internal static RemoteConfiguration Parse(byte[] document)
    {
        try
        {
            using var json = JsonDocument.Parse(document);
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException();
            string? Text(JsonElement element, string name)
                => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            WindowsRelease? release = null;
            if (root.TryGetProperty("windowsUpdate", out var update) && update.ValueKind == JsonValueKind.Object)
                release = new WindowsRelease(Text(update, "version") ?? throw new FormatException(), Text(update, "url") ?? throw new FormatException(),
                    Text(update, "sha256") ?? throw new FormatException(),
                    update.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetInt64() : null);
            NodeVisibility? visibility = null;
            if (root.TryGetProperty("nodeVisibility", out var nodes) && nodes.ValueKind == JsonValueKind.Object)
                visibility = new NodeVisibility(
                    !nodes.TryGetProperty("showShadowsocks", out var shadowsocks) || shadowsocks.ValueKind != JsonValueKind.False,
                    nodes.TryGetProperty("hiddenNodeIds", out var hidden) && hidden.ValueKind == JsonValueKind.Array
                        ? hidden.EnumerateArray().Select(id => id.GetString() ?? throw new FormatException()).ToHashSet(StringComparer.Ordinal) : null,
                    nodes.TryGetProperty("replacements", out var replacements) && replacements.ValueKind == JsonValueKind.Object
                        ? replacements.EnumerateObject().ToDictionary(pair => pair.Name, pair => pair.Value.GetString() ?? throw new FormatException(), StringComparer.Ordinal) : null,
                    nodes.TryGetProperty("useSubscriptionHosts", out var hosts) && hosts.ValueKind == JsonValueKind.True);
            return new RemoteConfiguration(
                Text(root, "panelUrl") is { } panel ? ConfigurationUrls.Gateway(panel) : null,
                Text(root, "websiteUrl") is { } website ? ConfigurationUrls.Https(website, null, false) : null,
                Text(root, "gatewaySiteKey"),
                release,
                visibility);
        }
        catch (Exception error) when (ConfigurationFiles.IsReadFailure(error))
        {
            throw new RemoteConfigurationException(RemoteConfigurationError.ConfigurationInvalid);
        }
    }
}

public sealed record RemoteConfigurationResult(RemoteConfiguration Configuration, bool IsCached);

public sealed class RemoteConfigurationLoader(string cacheDirectory)
{
    private readonly HttpClient http = ServiceHttp.CreateClient(TimeSpan.FromSeconds(10));

    private string CachePath => Path.Combine(cacheDirectory, "remote-configuration.json");

    /// <summary>
    /// The first source that answers with a valid document wins. When none does, the error is
    /// ConfigurationInvalid if some source answered with a bad document, else Network.
    /// </summary>
    public async Task<RemoteConfigurationResult> LoadAsync(IReadOnlyList<Uri> ossUrls, CancellationToken cancellationToken)
    {
        var failure = RemoteConfigurationError.Network;
        foreach (var url in ossUrls)
        {
            byte[] document;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                ServiceHttp.SetJsonHeaders(request);
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    continue;
                document = await ServiceHttp.ReadLimitedAsync(response.Content, RemoteConfiguration.SizeLimit, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception error) when (error is HttpRequestException or ResponseTooLargeException ||
                error is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                continue;
            }
            RemoteConfiguration configuration;
            try { configuration = RemoteConfiguration.Parse(document); }
            catch (RemoteConfigurationException error)
            {
                failure = error.Kind;
                continue;
            }
            SaveCache(document);
            return new RemoteConfigurationResult(configuration, false);
        }
        throw new RemoteConfigurationException(failure);
    }

    /// <summary>Like LoadAsync, but a failed load gives the cached document when one is readable.</summary>
    public async Task<RemoteConfigurationResult> LoadForStartupAsync(IReadOnlyList<Uri> ossUrls, CancellationToken cancellationToken)
    {
        try
        {
            return await LoadAsync(ossUrls, cancellationToken).ConfigureAwait(false);
        }
        catch (RemoteConfigurationException) when (ReadCache() is { } cached)
        {
            return new RemoteConfigurationResult(cached, true);
        }
    }

    private RemoteConfiguration? ReadCache()
    {
        try { return RemoteConfiguration.Parse(ConfigurationFiles.ReadLimited(CachePath, RemoteConfiguration.SizeLimit)); }
        catch (Exception error) when (error is RemoteConfigurationException || ConfigurationFiles.IsReadFailure(error)) { return null; }
    }

    /// <summary>A cache that cannot be written only costs the startup fallback.</summary>
    private void SaveCache(byte[] document)
    {
        var temporary = CachePath + ".tmp";
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            File.WriteAllBytes(temporary, document);
            File.Move(temporary, CachePath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
