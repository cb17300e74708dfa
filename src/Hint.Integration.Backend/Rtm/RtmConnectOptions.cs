using Hint.Domain.Auth;

namespace Hint.Integration.Backend.Rtm;

/// <summary>Where the real-time connection goes and the token it is authorized with.</summary>
public sealed record RtmConnectOptions(string RtmBaseUrl, Woken Woken);
