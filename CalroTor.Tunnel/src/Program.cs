/// <summary>
/// Strips the ".Tunnel" suffix from the running assembly's name to get an installation id, then
/// runs the Windows service host for a lone "--service" argument or otherwise hands the id and
/// arguments to the broker.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // The packaged assembly name decides which tunnel identity this host serves.
        if (System.Reflection.Assembly.GetExecutingAssembly().GetName().Name is not { } name || !name.EndsWith(".Tunnel", StringComparison.Ordinal))
        {
            return 2;
        }
        // For example "X.Tunnel" gives "X".
        string installationId = name[..^".Tunnel".Length];
        if (args is [ "--service" ])
        {
            return OperatingSystem.IsWindows() ? TunnelServiceHost.Run(installationId) : 2;
        }
        return await CalroTor.Core.Connection.WindowsTunnelBroker.RunAsync(installationId, args);
    }
}
