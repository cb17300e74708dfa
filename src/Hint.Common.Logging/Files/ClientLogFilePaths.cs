/*
 * Fixes where client logs live: a brand subfolder of the roaming app-data folder.
 */
namespace Hint.Common.Logging.Files;

using System;
using System.IO;

public static class ClientLogFilePaths
{
    public const string FileNamePrefix = "client-";
    /// <summary>
    /// The trailing wildcard also matches names that rolling has changed by adding a suffix.
    /// </summary>
    public const string FileNamePattern = FileNamePrefix + "*.log*";

    public static string LogDirectoryPath { get; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppDataLayout.BrandFolderName,
            "logs");

    public static string LogFilePathTemplate { get; } = Path.Combine(LogDirectoryPath, FileNamePrefix + ".log");
}
