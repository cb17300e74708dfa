/*
 * Supplies recent client log files as archive entries.
 */
namespace Hint.Common.Logging.Files;

using System.Collections.Generic;
using Archive;

public interface IClientLogFileProvider
{
    IReadOnlyCollection<LogArchiveFile> GetRecentLogFiles();
}
