/*
 * Checks filesystem paths before they reach the native engine. RequireOrdinary is the base check:
 * the path must be absolute, must exist as the expected kind, and must have no reparse point on it
 * or on any ancestor. RequireDatabase applies this check to a database directory and its immediate
 * entries. RequirePrivateTemp also requires an empty directory that only the current identity or
 * fixed administrative accounts can reach.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace IxneVik.EngineWorker;

internal static class Paths
{
    internal static void RequireDatabase(string path)
    {
        RequireOrdinary(path, true);
        // Only the immediate entries are enumerated, so the contents of an accepted tmp.
        // subdirectory are never inspected.
        foreach (var entry in Directory.EnumerateFileSystemEntries(path))
        {
            // Directories may contain only temporaries created by ClamAV's
            // database validation.
            if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0)
            {
                RequireOrdinary(entry, true);
                // The name must be exactly 14 characters. For example, tmp.0a1b2c3d4e passes,
                // tmp.0A1B2C3D4E fails on uppercase, and tmp.abc fails on length.
                var name = Path.GetFileName(entry);
                // "tmp." followed by ten lowercase hexadecimal characters.
                if (name.Length != 14 || !name.StartsWith("tmp.", StringComparison.Ordinal) ||
                    !name[4..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                {
                    throw new InvalidDataException("database_directory");
                }
            }
            else
            {
                RequireOrdinary(entry, false);
            }
        }
    }

    /// <summary>
    /// On Unix any group or other permission bit fails the check, so mode 0700 passes and 0750 does
    /// not. On Windows the owner and every allow entry are checked instead.
    /// </summary>
    internal static void RequirePrivateTemp(string path)
    {
        RequireOrdinary(path, true);
        if (Directory.EnumerateFileSystemEntries(path).Any())
            throw new InvalidDataException("temp_not_empty");
        if (!OperatingSystem.IsWindows())
        {
            if ((File.GetUnixFileMode(path) &
                 (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                  UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
            {
                throw new InvalidDataException("temp_permissions");
            }
            return;
        }
        var owner = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidDataException("temp_identity");
        var allowed = new HashSet<string>(StringComparer.Ordinal)
        {
            owner,
            "S-1-5-18",        // LOCAL_SYSTEM
            "S-1-5-32-544",    // BUILTIN\Administrators
        };
        var acl = new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
        // The owner and all allow entries must be the service identity or a fixed
        // administrative SID.
        if (acl.GetOwner(typeof(SecurityIdentifier))?.Value is not { } aclOwner || !allowed.Contains(aclOwner))
        {
            throw new InvalidDataException("temp_owner");
        }
        // Explicit and inherited rules are both read. Deny rules are skipped, since they cannot
        // grant another account access.
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow)
            {
                continue;
            }
            var identity = rule.IdentityReference.Value;
            if (identity == new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null).Value &&
                (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0)
            {
                continue; // Applies only to future children.
            }
            if (!allowed.Contains(identity))
            {
                throw new InvalidDataException("temp_acl");
            }
        }
    }

    /// <summary>
    /// Throws for a relative path, a missing item, the wrong kind (a file where a directory is
    /// wanted or the reverse), or any reparse point.
    /// </summary>
    internal static void RequireOrdinary(string path, bool directory)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException("absolute_path");
        }
        // Reject reparse points (symbolic links, junctions) on the path itself
        // and on every ancestor directory.
        FileSystemInfo item = directory ? new DirectoryInfo(path) : new FileInfo(path);
        if (!item.Exists || ((item.Attributes & FileAttributes.Directory) != 0) != directory)
        {
            throw new InvalidDataException("path_type");
        }
        // Walks upward through Parent or Directory until the root yields null, so /a/b/f checks f,
        // b, a and /.
        for (FileSystemInfo? current = item; current is not null;
             current = current is DirectoryInfo d ? d.Parent : ((FileInfo)current).Directory)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("linked_path");
            }
        }
    }
}
