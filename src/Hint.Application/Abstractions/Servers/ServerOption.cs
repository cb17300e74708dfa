/*
 * Server entry with a host, two base URLs, a label, and an internal flag defaulting to false.
 */
namespace Hint.Application.Abstractions.Servers;

public sealed record ServerOption(string Host, string RestBaseUrl, string RtmBaseUrl, string Label, bool IsInternal = false);
