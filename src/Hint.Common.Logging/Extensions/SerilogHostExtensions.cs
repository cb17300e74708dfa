/*
 * Adds a host-builder extension that sets up Serilog. Setup fails fast when configuration has no
 * Serilog section. It then adds context, thread, span, application-name and EventId enrichers,
 * creates the log folder and attaches a rolling file sink. Last, it applies settings from
 * configuration and registered services.
 */
namespace Hint.Common.Logging.Extensions;

using System;
using System.IO;
using System.Reflection;
using Enrichers;
using Files;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Enrichers.Span;

public static class SerilogHostExtensions
{
    public static IHostBuilder UseLogger(
        this IHostBuilder host)
        => host
            .UseSerilog((context, services, lc) =>
            {
                IConfiguration config = context.Configuration;
                if (!config.GetSection("Serilog").Exists())
                {
                    throw new InvalidOperationException("Serilog configuration is missing");
                }

                // The entry assembly names the app; the callback's calling assembly would be the
                // logging library that runs it.
                var startAssemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
                lc.Enrich.FromLogContext()
                    .Enrich.WithThreadId()
                    .Enrich.WithSpan()
                    .Enrich.WithProperty("Application", startAssemblyName, false)
                    .Enrich.With<EventIdEnricher>();

                // The folder must exist before the file sink writes into it.
                Directory.CreateDirectory(ClientLogFilePaths.LogDirectoryPath);

                // Each file holds at most 10 MB and rolls daily or on reaching that size. Shared
                // lets several processes write the same file, and only the 7 newest files are
                // kept.
                lc.WriteTo.File(
                        ClientLogFilePaths.LogFilePathTemplate,
                        outputTemplate:
                        "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u4} {EventId} {ThreadId}] {SourceContext} {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 10 * 1024 * 1024,
                        shared: true,
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 7);

                // Configuration and service-registered settings are read last, after the enrichers
                // and file sink set above.
                lc.ReadFrom.Configuration(config)
                    .ReadFrom.Services(services);
            });
}
