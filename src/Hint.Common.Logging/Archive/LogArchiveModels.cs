/*
 * Defines the inputs for building a log archive, and the builder contract that turns one request
 * into the archive's bytes.
 */
namespace Hint.Common.Logging.Archive;

using System.Collections.Generic;

public sealed record LogArchiveFile(string EntryName, byte[] Content);

public sealed record LogArchiveRequest(
    string LogEntryName,
    IReadOnlyCollection<string> LogLines,
    string MetadataEntryName,
    object Metadata,
    IReadOnlyCollection<LogArchiveFile>? AdditionalFiles = null);

public interface ILogArchiveBuilder
{
    byte[] Build(LogArchiveRequest request);
}
