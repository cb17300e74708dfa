// Stand-in for the Serilog.Enrichers.Span package, which is not served here: the WithSpan() that the
// logging setup calls, adding the ids of the current Activity to each event.
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Enrichers.Span;

public sealed class ActivityEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        var activity = Activity.Current;
        if (activity is null)
        {
            return;
        }

        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("TraceId", activity.TraceId.ToHexString()));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("SpanId", activity.SpanId.ToHexString()));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ParentId", activity.ParentSpanId.ToHexString()));
    }
}

public static class LoggerEnrichmentConfigurationExtensions
{
    public static LoggerConfiguration WithSpan(this LoggerEnrichmentConfiguration enrichmentConfiguration)
        => enrichmentConfiguration.With<ActivityEnricher>();
}
