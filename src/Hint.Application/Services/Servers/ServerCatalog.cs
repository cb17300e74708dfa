/*
 * Builds the list of selectable servers from built-in host presets. A REST base URL and an RTM
 * WebSocket URL are derived from each host, and entries whose pair of URLs is already listed are
 * dropped. Loopback hosts get plain HTTP and WS on fixed ports. Every other host gets HTTPS and
 * WSS on default ports.
 */
using Hint.Application.Abstractions.Servers;

namespace Hint.Application.Services.Servers;

internal static class ServerCatalogDefaults
{
    /// <summary>
    /// Used only for loopback hosts, the REST port here and the RTM port below.
    /// </summary>
    public const int LocalhostRestPort = 5000;
    public const int LocalhostRtmPort = 8050;

    /// <summary>
    /// Production split presets (label + host); ports follow the same rule as built-in hosts (127.0.0.1 uses HTTP:5000 / WS:8050).
    /// </summary>
    public static readonly IReadOnlyList<ServerCatalogHost> ProductionHosts =
    [
        new() { Label = "Europe", Host = "eu.service.example" },
        new() { Label = "Hong Kong", Host = "hk1.service.example" },
        new() { Label = "Hong Kong 2", Host = "hk2.service.example" },
        new() { Label = "United States", Host = "us.service.example" }
    ];

    /// <summary>
    /// Host-only labels/addresses (ports are inferred by rules below).
    /// </summary>
    public static readonly IReadOnlyList<ServerCatalogHost> InternalHosts =
    [
        new() { Label = "stage-a.staging.example", Host = "stage-a.staging.example" },
        new() { Label = "stage-b.staging.example", Host = "stage-b.staging.example" },
        new() { Label = "localhost", Host = "127.0.0.1" }
    ];
}

internal sealed class ServerCatalogHost
{
    public string Label { get; init; } = string.Empty;

    public string Host { get; init; } = string.Empty;
}

public sealed class ServerCatalog : IServerCatalog
{
    public IReadOnlyList<ServerOption> GetAll()
    {
        var result = new List<ServerOption>();

        var includeInternalHosts = false;

        foreach (var item in ServerCatalogDefaults.ProductionHosts)
        {
            // A host that is blank after trimming yields no endpoints and is skipped.
            if (!TryBuildEndpointsFromHost(item.Host, out var rest, out var rtm))
            {
                continue;
            }

            // The host string serves as the option's identifier and the preset label as its
            // display name.
            AddUnique(result, new ServerOption(item.Host, rest, rtm, item.Label));
        }

        if (!includeInternalHosts)
        {
            return result;
        }

        foreach (var item in ServerCatalogDefaults.InternalHosts)
        {
            if (!TryBuildEndpointsFromHost(item.Host, out var rest, out var rtm))
            {
                continue;
            }

            AddUnique(result, new ServerOption(item.Host, rest, rtm, item.Label, IsInternal: true));
        }

        return result;
    }

    /// <summary>通过服务器IP/主机字符串来推断服务设置。</summary>
    private static bool TryBuildEndpointsFromHost(string host, out string restBaseUrl, out string rtmBaseUrl)
    {
        restBaseUrl = string.Empty;
        rtmBaseUrl = string.Empty;
        // Surrounding whitespace is dropped before the host is used in URLs, so " host " and
        // "host" give the same endpoints.
        var trimmed = host?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        var isLocal = trimmed is "127.0.0.1" or "localhost";
        if (isLocal)
        {
            restBaseUrl = $"http://{trimmed}:{ServerCatalogDefaults.LocalhostRestPort}";
            rtmBaseUrl = $"ws://{trimmed}:{ServerCatalogDefaults.LocalhostRtmPort}/Adv";
            return true;
        }

        restBaseUrl = $"https://{trimmed}";
        rtmBaseUrl = $"wss://{trimmed}/Adv";
        return true;
    }

    private static void AddUnique(List<ServerOption> list, ServerOption option)
    {
        // Duplicates are judged by both URLs together, ignoring case. The first option added wins,
        // and its label is kept.
        if (list.Any(x =>
                string.Equals(x.RestBaseUrl, option.RestBaseUrl, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.RtmBaseUrl, option.RtmBaseUrl, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        list.Add(option);
    }
}
