namespace Hint.Domain.Auth;

/// <summary>The user token that sign-in gives for a login and password; it buys each new Woken.</summary>
public sealed record Uoken(string Value);
