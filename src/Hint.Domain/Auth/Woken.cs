namespace Hint.Domain.Auth;

/// <summary>The working token that authorizes the real-time connection and the log upload.</summary>
public sealed record Woken(string Value);
