/*
 * Collects the newest client log files as archive entries named under client-logs/. Up to five
 * files are taken, ordered by latest write time and then by name descending. Each file is added
 * only while the running total stays within 25 MB. An I/O failure skips that file, or returns an
 * empty list if the listing itself fails, instead of throwing.
 */
namespace Hint.Common.Logging.Files;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Archive;

public sealed class ClientLogFileProvider : IClientLogFileProvider
{
    private const int MaxFiles = 5;
    private const long MaxTotalBytes = 25 * 1024 * 1024;

    public IReadOnlyCollection<LogArchiveFile> GetRecentLogFiles()
    {
        DirectoryInfo dir = new(ClientLogFilePaths.LogDirectoryPath);
        if (!dir.Exists)
        {
            return Array.Empty<LogArchiveFile>();
        }

        FileInfo[] files;
        try
        {
            files = dir
                .EnumerateFiles(ClientLogFilePaths.FileNamePattern, SearchOption.TopDirectoryOnly)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Take(MaxFiles)
                .ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<LogArchiveFile>();
        }

        List<LogArchiveFile> result = new(files.Length);
        long totalBytes = 0;

        foreach (var file in files)
        {
            var fileSize = TryGetLength(file);
            // A file that would push the total past the cap is skipped, but smaller older ones can
            // still fit. For sizes of 20, 10 and 3 MB, the 20 MB file is taken, the 10 MB file is
            // skipped (30 > 25), and the 3 MB file is taken (23 total).
            if (fileSize <= 0 || totalBytes + fileSize > MaxTotalBytes)
            {
                continue;
            }

            var content = TryReadAllBytes(file.FullName);
            if (content.Length == 0)
            {
                continue;
            }

            totalBytes += content.Length;
            result.Add(new LogArchiveFile($"client-logs/{file.Name}", content));
        }

        return result;
    }

    private static long TryGetLength(FileInfo file)
    {
        try
        {
            // Refresh drops the length cached at enumeration, so a file still being written
            // reports its current size.
            file.Refresh();
            return file.Exists ? file.Length : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static byte[] TryReadAllBytes(string path)
    {
        try
        {
            using FileStream stream = new(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using MemoryStream memory = new();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<byte>();
        }
    }
}
