/*
 * Packs a request into an in-memory ZIP. The JSON metadata entry comes first, then the log lines
 * as UTF-8 text, then any extra files. Every entry uses the fastest compression.
 */
namespace Hint.Common.Logging.Archive;

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

public sealed class ZipLogArchiveBuilder : ILogArchiveBuilder
{
    public byte[] Build(LogArchiveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        using var output = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposal writes
        // the ZIP central directory, so the bytes are read only after this block ends.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            var metadataEntry = archive.CreateEntry(request.MetadataEntryName, CompressionLevel.Fastest);
            using (var metadataStream = metadataEntry.Open())
            {
                JsonSerializer.Serialize(metadataStream, request.Metadata);
            }

            var logEntry = archive.CreateEntry(request.LogEntryName, CompressionLevel.Fastest);
            using (var logStream = logEntry.Open())
            using (var writer = new StreamWriter(logStream, Encoding.UTF8))
            {
                // Lines are written in reverse collection order, so the last item in LogLines
                // becomes the first line of the entry.
                foreach (var line in request.LogLines.Reverse())
                {
                    writer.WriteLine(line);
                }
            }

            if (request.AdditionalFiles is not null)
            {
                foreach (var file in request.AdditionalFiles)
                {
                    // Extra files with a blank name or no content are left out rather than written
                    // as empty entries.
                    if (string.IsNullOrWhiteSpace(file.EntryName) || file.Content.Length == 0)
                    {
                        continue;
                    }

                    var entry = archive.CreateEntry(file.EntryName, CompressionLevel.Fastest);
                    using var stream = entry.Open();
                    stream.Write(file.Content, 0, file.Content.Length);
                }
            }
        }

        return output.ToArray();
    }
}
