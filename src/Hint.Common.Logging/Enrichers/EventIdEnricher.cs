namespace Hint.Common.Logging.Enrichers;

using System;
using Serilog.Core;
using Serilog.Events;

/// <summary>
/// Ensures every log event has a filterable <c>EventId</c>.
/// </summary>
public sealed class EventIdEnricher : ILogEventEnricher
{
    private const string EventIdPropertyName = "EventId";

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // An EventId already set on the event is kept; otherwise a fresh GUID makes each entry
        // uniquely filterable.
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
            EventIdPropertyName,
            new ScalarValue(Guid.NewGuid())));
    }
}
