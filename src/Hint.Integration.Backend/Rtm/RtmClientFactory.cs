/*
 * Every Create gives a new RtmClient; the application registers the first one it gets as the
 * single shared client.
 */
namespace Hint.Integration.Backend.Rtm;

public sealed class RtmClientFactory : IRtmClientFactory
{
    public IRtmClient Create() => new RtmClient();
}
