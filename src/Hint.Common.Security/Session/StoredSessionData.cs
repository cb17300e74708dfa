/*
 * Session details in plain form; Token here is the unencrypted value.
 */
namespace Hint.Common.Security.Session;

public sealed record StoredSessionData(
    string RestBaseUrl,
    string RtmBaseUrl,
    int AppId,
    string Token);
