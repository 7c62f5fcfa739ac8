/*
 * The brand settings that the app ships as a resource: installation id, display name and version
 * as JSON, joined with the configuration source URLs that the caller supplies. An installation id
 * is the name that the tunnel broker, its service and its pipes are built from.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalroTor.Core.Services;

public sealed record BrandConfiguration(string InstallationId, string DisplayName, string Version, IReadOnlyList<Uri> OssUrls)
{
    /// <summary>ASCII letters, digits, '_' and '-', at most 64 characters: the pattern the update installer applies.</summary>
    public static bool IsValidInstallationId(string? id) => id is not null
        && Regex.IsMatch(id, @"\A[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant);

    public static BrandConfiguration Load(Stream stream, IReadOnlyList<string>? ossUrls)
    {
        try
        {
            using var document = JsonDocument.Parse(ConfigurationFiles.ReadLimited(stream, 64 * 1024));
            var root = document.RootElement;
            var brand = new BrandConfiguration(
                root.GetProperty("installationId").GetString()!,
                root.GetProperty("displayName").GetString()!,
                root.GetProperty("version").GetString()!,
                (ossUrls ?? []).Select(url => ConfigurationUrls.Https(url, null, false)).OfType<Uri>().ToArray());
            if (!IsValidInstallationId(brand.InstallationId) || string.IsNullOrWhiteSpace(brand.DisplayName) || brand.OssUrls.Count == 0)
                throw new FormatException();
            return brand;
        }
        catch (Exception error) when (ConfigurationFiles.IsReadFailure(error))
        {
            throw new RemoteConfigurationException(RemoteConfigurationError.BrandResourceUnreadable);
        }
    }
}

public enum RemoteConfigurationError
{
    BrandResourceUnreadable, CertificateMissing, CertificateUnavailable, ConfigurationInvalid, MissingRequiredValue,
    Network, SignatureInvalid, TrustUnpinned, Verification
}

public sealed class RemoteConfigurationException(RemoteConfigurationError error) : Exception(error.ToString())
{
    public RemoteConfigurationError Kind { get; } = error;

    public string LocalizedMessage(bool english) => Kind switch
    {
        RemoteConfigurationError.Network => english ? "Could not reach the service. Check the network and try again." : "无法连接服务，请检查网络后重试。",
        RemoteConfigurationError.BrandResourceUnreadable => english ? "This installation is damaged. Reinstall the app." : "安装已损坏，请重新安装应用。",
        _ => english ? "The service configuration could not be verified. Try again later." : "无法验证服务配置，请稍后重试。",
    };
}
