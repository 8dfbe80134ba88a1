/*
 * Keeps the scan staging folder private on Windows, so that only SYSTEM and the service's own
 * virtual account have full control and Administrators can only read. Ensure first confirms that
 * the process runs under that service SID. It then checks the folder with IsProtected. If the
 * check fails, it replaces the ACL with the one built by Expected and checks again. Any outcome
 * other than a passing check returns false, which disables scanning.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace IxneVik.Service;

public static class StagingProtection
{
    public const string BrokenMessage = "La carpeta temporal de análisis perdió su protección y IxneVik no pudo restaurarla. El análisis manual queda detenido; reinstala IxneVik para repararla.";
    private const string System = "S-1-5-18";
    private const string Administrators = "S-1-5-32-544";

    [SupportedOSPlatform("windows")]
    private static FileSystemRights ReadOnly =>
        FileSystemRights.ListDirectory | FileSystemRights.ReadExtendedAttributes |
        FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes |
        FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;

    [SupportedOSPlatform("windows")]
    public static string? CurrentServiceSid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // Returns the SID of NT SERVICE\IxneVik only when the current token carries it as a
            // group, that is, when the process runs as that service; an account that cannot be
            // mapped yields null.
            var expected = new NTAccount("NT SERVICE", "IxneVik")
                .Translate(typeof(SecurityIdentifier)).Value;
            var groups = WindowsIdentity.GetCurrent().Groups;
            return groups is not null && groups.Any(group => group.Value == expected)
                ? expected : null;
        }
        catch (IdentityNotMappedException) { return null; }
    }

    [SupportedOSPlatform("windows")]
    public static bool IsProtected(DirectorySecurity security, string? serviceSid)
    {
        // The folder must not inherit rules from its parent, so an ACL that allows inheritance
        // fails at once.
        if (!security.AreAccessRulesProtected) return false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            var sid = rule.IdentityReference.Value;
            // Deny rules only take access away, so they are not checked.
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            if (rule.IsInherited) return false;
            if (sid == System || sid == serviceSid) continue;
            // Any other identity fails. Administrators fail if they hold any right outside
            // ReadOnly; for example, ListDirectory plus WriteData leaves WriteData after the mask,
            // so the check returns false.
            if (sid != Administrators || (rule.FileSystemRights & ~ReadOnly) != 0) return false;
        }
        return true;
    }

    [SupportedOSPlatform("windows")]
    public static DirectorySecurity Expected(string serviceSid)
    {
        var security = new DirectorySecurity();
        // Blocks inheritance and drops inherited rules, as IsProtected requires. The container and
        // object inherit flags pass each rule down to the files and subfolders.
        security.SetAccessRuleProtection(true, false);
        var full = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(System), FileSystemRights.FullControl, full,
            PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(serviceSid), FileSystemRights.FullControl, full,
            PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(Administrators), ReadOnly, full,
            PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    public static bool Ensure(string stagingPath, Microsoft.Extensions.Logging.ILogger logger)
    {
        // Off Windows, or when the process is not running as the service account, no check is made
        // and scanning stays allowed.
        if (!OperatingSystem.IsWindows()) return true;
        var serviceSid = CurrentServiceSid();
        if (serviceSid is null) return true;
        try
        {
            var directory = new DirectoryInfo(stagingPath);
            // A reparse point could redirect the folder to another location, so it is rejected in
            // the same way as a missing folder.
            if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                logger.LogError("Staging folder is missing or is a reparse point; scanning is disabled.");
                return false;
            }
            if (IsProtected(directory.GetAccessControl(AccessControlSections.Access), serviceSid)) return true;

            logger.LogWarning("Staging folder permissions were widened; restoring the protected ACL.");
            directory.SetAccessControl(Expected(serviceSid));
            // The rewritten ACL is read back and checked again; if it still fails, control falls
            // through to the final error and returns false.
            if (IsProtected(directory.GetAccessControl(AccessControlSections.Access), serviceSid)) return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or InvalidOperationException or SystemException)
        {
            logger.LogError("Could not verify or restore the staging folder ACL: {Error}", exception.GetType().Name);
        }
        logger.LogError("Staging folder is not private; scanning is disabled.");
        return false;
    }
}
