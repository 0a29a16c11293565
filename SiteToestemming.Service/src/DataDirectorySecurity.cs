/*
 * Creates a data directory and, only when the process runs as SYSTEM or in the Administrators
 * role, walks its whole tree and gives each directory and file a freshly built security
 * descriptor. Both tree walks use an explicit stack and check each entry's attributes before
 * changing it or descending into it, failing on any reparse point. The rule contents come from
 * ProtectedStorageSecurity.ConfigureFileSecurity, with inheritance flags chosen per entry kind.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace SiteToestemming.Service;

public static class DataDirectorySecurity
{
    /// <summary>Applies protected access rules to the data directory tree when running as SYSTEM or as an administrator.</summary>
    public static void EnsureProtected(string path)
    {
        Directory.CreateDirectory(path);
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        // Other callers return silently here, after the directory exists but with no rules applied
        // and no reparse check done.
        if (!identity.IsSystem && !principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            return;
        }

        ProtectTree(new DirectoryInfo(path), identity.IsSystem);
    }

    /// <summary>Rejects mount points and symbolic links anywhere in the directory tree.</summary>
    public static void RejectReparsePoints(string path)
    {
        var root = new DirectoryInfo(path);
        if (!root.Exists)
            throw new DirectoryNotFoundException(path);

        var directories = new Stack<DirectoryInfo>();
        directories.Push(root);
        while (directories.TryPop(out var directory))
        {
            // The root is checked too, so a path that is itself a link fails before anything
            // beneath it is read.
            RejectReparsePoint(directory);
            foreach (var file in directory.EnumerateFiles())
                RejectReparsePoint(file);
            foreach (var child in directory.EnumerateDirectories())
            {
                // Each child is checked before it is pushed, so a linked directory is never
                // enumerated.
                RejectReparsePoint(child);
                directories.Push(child);
            }
        }
    }

    private static void ProtectTree(DirectoryInfo root, bool runningAsSystem)
    {
        var directories = new Stack<DirectoryInfo>();
        directories.Push(root);
        while (directories.TryPop(out var directory))
        {
            RejectReparsePoint(directory);
            // Rules are applied as the walk goes, so an exception on a later reparse point leaves
            // earlier entries already changed.
            directory.SetAccessControl(CreateDirectorySecurity(runningAsSystem));
            foreach (var file in directory.EnumerateFiles())
            {
                RejectReparsePoint(file);
                file.SetAccessControl(CreateFileSecurity(runningAsSystem));
            }
            foreach (var child in directory.EnumerateDirectories())
            {
                RejectReparsePoint(child);
                directories.Push(child);
            }
        }
    }

    internal static DirectorySecurity CreateDirectorySecurity(bool runningAsSystem)
    {
        var directoryRules = new DirectorySecurity();
        // Container and object inheritance let entries created later beneath this directory pick
        // up its rules; files pass None because they have no children.
        ProtectedStorageSecurity.ConfigureFileSecurity(directoryRules,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            runningAsSystem);
        return directoryRules;
    }

    internal static FileSecurity CreateFileSecurity(bool runningAsSystem)
    {
        var fileRules = new FileSecurity();
        ProtectedStorageSecurity.ConfigureFileSecurity(fileRules, InheritanceFlags.None, runningAsSystem);
        return fileRules;
    }

    private static void RejectReparsePoint(FileSystemInfo entry)
    {
        // Attributes is a flags value, so the bitwise test matches even when other attributes are
        // set.
        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("De beveiligde gegevensmap bevat een niet-toegestane koppeling: " + entry.FullName);
    }
}

internal sealed record AppFileIdentity(string VolumeRoot, uint VolumeSerial, ulong FileId);

internal sealed record AppFileSnapshot(string Path, AppFileIdentity Identity, string Security);

internal sealed record AppFileRule(
    string Path,
    AppFileIdentity Identity,
    string Original,
    string Blocked);

internal sealed record AppFileTransaction(
    string BeforeChoices,
    string AfterChoices,
    IReadOnlyList<AppFileRule> Before,
    IReadOnlyList<AppFileRule> After);
