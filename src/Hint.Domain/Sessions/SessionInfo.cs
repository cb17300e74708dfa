using Hint.Domain.Auth;

namespace Hint.Domain.Sessions;

/// <summary>Everything required to act on the account: endpoints, application and device identity, tokens, user.</summary>
public sealed record SessionInfo(
    string RestBaseUrl,
    string RtmBaseUrl,
    int AppId,
    string DeviceId,
    Uoken Uoken,
    Woken Woken,
    long UserId,
    int VersionCode,
    string VersionName);
