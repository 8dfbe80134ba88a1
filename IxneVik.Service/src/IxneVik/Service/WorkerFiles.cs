using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using IxneVik.EngineWorker;

namespace IxneVik.Service;

/// <summary>
/// The files of worker sessions: pinned binaries, private folders, the journal through which a
/// later start ends an orphaned worker, and the definitions fingerprint.
/// </summary>
internal static partial class WorkerFiles
{
    private const string JournalName = "journal";
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    [GeneratedRegex("^worker-[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex WorkerFolderName();

    /// <summary>True for 64 lowercase hex characters, the form Convert.ToHexStringLower writes.</summary>
    public static bool Hash(string? value) =>
        value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>Requires an ordinary, unlinked file whose SHA-256 is the pinned one.</summary>
    public static async Task Verify(string path, string sha256, CancellationToken ct)
    {
        Paths.RequireOrdinary(path, false);
        await using var file = File.OpenRead(path);
        if (Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct)) != sha256)
            throw new InvalidDataException("Pinned file rejected.");
    }

    /// <summary>
    /// Creates the folder, or checks an existing one, private to the service's account: mode 0700 on
    /// Unix; on Windows a protected ACL granting only the current user, LocalSystem and
    /// Administrators, the set the worker's RequirePrivateTemp accepts.
    /// </summary>
    public static void PrivateDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path, OwnerOnly);
            Paths.RequireOrdinary(path, true);
            if ((File.GetUnixFileMode(path) & ~OwnerOnly) != 0) throw new InvalidDataException("Worker folder is not private.");
            return;
        }
        var allowed = new IdentityReference[]
        {
            WindowsIdentity.GetCurrent().User ?? throw new InvalidDataException("Worker folder identity."),
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
        };
        var directory = new DirectoryInfo(path);
        if (!directory.Exists)
        {
            var security = new DirectorySecurity();
            // Blocks inheritance, so only the entries below apply.
            security.SetAccessRuleProtection(true, false);
            foreach (var identity in allowed)
                security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.Create(security);
        }
        Paths.RequireOrdinary(path, true);
        var acl = directory.GetAccessControl(AccessControlSections.Access);
        if (!acl.AreAccessRulesProtected) throw new InvalidDataException("Worker folder is not private.");
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny entries only narrow access, so just Allow entries are checked.
            if (rule.AccessControlType == AccessControlType.Allow && !allowed.Contains(rule.IdentityReference))
                throw new InvalidDataException("Worker folder is not private.");
        }
    }

    /// <summary>
    /// Records in the worker's folder the process id and start time; before the launch, with no
    /// process, it records none.
    /// </summary>
    public static Task Journal(string directory, Process? process) =>
        File.WriteAllTextAsync(Path.Combine(directory, JournalName),
            process is null ? "" : $"{process.Id} {process.StartTime.ToUniversalTime().Ticks}");

    /// <summary>
    /// For every worker-&lt;32 hex&gt; folder that an earlier run left, ends the process its journal
    /// records if it is still that same process, then removes the folder.
    /// </summary>
    public static void RecoverOrphans(string stateRoot)
    {
        // Listed in full first, since each folder is removed inside the loop.
        foreach (var directory in Directory.GetDirectories(stateRoot))
        {
            if (!WorkerFolderName().IsMatch(Path.GetFileName(directory))) continue;
            var journal = Path.Combine(directory, JournalName);
            var entry = File.Exists(journal) ? File.ReadAllText(journal).Split(' ') : [];
            if (entry.Length == 2 && int.TryParse(entry[0], out var id) && long.TryParse(entry[1], out var started))
            {
                try
                {
                    using var process = Process.GetProcessById(id);
                    // Start times are derived from the boot clock and may differ slightly between
                    // readings; a process that reused the id started much later.
                    if (Math.Abs(process.StartTime.ToUniversalTime().Ticks - started) < TimeSpan.TicksPerSecond)
                    {
                        process.Kill(true);
                        process.WaitForExit(TimeSpan.FromSeconds(10));
                    }
                }
                catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception)
                {
                    // The recorded process has already ended.
                }
            }
            RemoveOwnedAfterExit(directory).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// SHA-256 of the database folder's ordinary files, names and contents in ordinal order, so that
    /// a database swapped during the load changes it.
    /// </summary>
    public static string DatabaseFingerprint(string database)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in Directory.GetFiles(database).Order(StringComparer.Ordinal))
        {
            using var content = File.OpenRead(file);
            // Each name ends in a NUL and each content enters as its own fixed-size hash, so bytes
            // can't shift from one entry to the next.
            hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(file) + "\0"));
            hash.AppendData(SHA256.HashData(content));
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Removes the worker's folder tree without following links, retrying briefly while files are
    /// still held just after the worker exits.
    /// </summary>
    public static async Task RemoveOwnedAfterExit(string directory)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // A recursive delete removes a link itself, never what it points to.
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException && attempt < 10)
            {
                await Task.Delay(200);
            }
        }
    }
}
