namespace IxneVik.Service;

/// <summary>
/// Identifies the host Windows machine's own real-time antivirus removing or blocking the snapshot during an
/// in-flight scan, which surfaces as the file no longer being accessible rather than as a generic engine error.
/// </summary>
internal static class HostBlock
{
    /// <summary>What IxneVik reports, verbatim, whenever the snapshot's disappearance identifies the host antivirus.</summary>
    public const string Message = "El antivirus del sistema (por ejemplo, Microsoft Defender) bloqueó o retiró este contenido durante el análisis. Trátalo como peligroso y revisa el historial de protección de Windows.";

    /// <summary>
    /// True when the snapshot is gone from disk, or Windows refuses to open it -- the observable signatures of the host
    /// antivirus having removed or blocked the file mid-scan.
    /// </summary>
    public static bool Removed(string snapshot)
    {
        try
        {
            // Sharing Write and Delete lets the open succeed even while another process holds the
            // file, so the check only detects removal or refusal.
            using var _ = new FileStream(snapshot, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            return false;
        }
        catch (FileNotFoundException)
        {
            return true;
        }
        catch (IOException error) when ((error.HResult & 0xFFFF) is 0xE1 or 0xE2)
        {
            // ERROR_VIRUS_INFECTED / ERROR_VIRUS_DELETED: Windows itself refused access for antivirus reasons.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // On Windows, denied access to the service's own snapshot is taken as an antivirus
            // block; other platforms treat it as an ordinary failure.
            return OperatingSystem.IsWindows();
        }
        catch (IOException)
        {
            // Other I/O errors are not attributed to the host antivirus.
            return false;
        }
    }
}
