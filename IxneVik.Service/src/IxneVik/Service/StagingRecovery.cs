/*
 * Deletes temporary scan snapshots left behind in the staging folder and returns how many were
 * removed. A file is deleted only if it is at the top level, is named with 32 lowercase hex digits
 * plus .scan, is not a reparse point, and was last written at least GracePeriod ago. A file that
 * cannot be inspected or deleted is logged and skipped.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace IxneVik.Service;

public static partial class StagingRecovery
{
    public static readonly TimeSpan GracePeriod = TimeSpan.FromMinutes(10);

    [GeneratedRegex("^[0-9a-f]{32}\\.scan$", RegexOptions.CultureInvariant)]
    private static partial Regex SnapshotName();

    public static int RemoveOrphans(string stagingPath, DateTimeOffset now,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        var removed = 0;
        string[] files;
        try { files = Directory.GetFiles(stagingPath, "*.scan", SearchOption.TopDirectoryOnly); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("Could not inspect temporary scan snapshots."); return 0;
        }
        foreach (var path in files)
        {
            try
            {
                var file = new FileInfo(path);
                if (!SnapshotName().IsMatch(file.Name) || file.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
                    now.UtcDateTime - file.LastWriteTimeUtc < GracePeriod) continue;
                file.Delete();
                removed++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { logger.LogWarning("Could not remove an orphaned temporary scan snapshot."); }
        }
        if (removed > 0) logger.LogInformation("Removed {Count} orphaned temporary scan snapshot(s).", removed);
        return removed;
    }
}
