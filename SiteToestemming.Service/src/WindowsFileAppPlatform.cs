using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

/// <summary>
/// The file-based start block: an explicit deny ACE for the child on each app file.
/// </summary>
sealed class WindowsFileAppPlatform(ServiceOptions options) : IFileAppPlatform
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, [Out] uint[] information);

    /// <summary>
    /// True when the path itself or any folder above it is a link, junction or other reparse point.
    /// </summary>
    public static bool HasReparseAncestor(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return true;
        return false;
    }

    public IReadOnlyList<string> Discover(NativeAppDefinition app, string childSid)
    {
        using var profile = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + childSid);
        var home = profile?.GetValue("ProfileImagePath") as string ?? throw new InvalidOperationException("Kinderprofiel is niet gevonden.");
        return AppFileDiscovery.Find(app, home, [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)]);
    }

    public AppFileSnapshot Capture(string path)
    {
        var full = Path.GetFullPath(path);
        if (HasReparseAncestor(full)) throw new IOException("Kies het originele programmabestand, niet een bestand via een koppeling.");
        using var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new(full, Identify(file), file.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access));
    }

    public string Block(string security, string childSid, bool denyRead)
    {
        var sid = new SecurityIdentifier(childSid);
        if (!sid.IsAccountSid()) throw new ArgumentException("Het kinderaccount is ongeldig.");
        var rules = Rules(security);
        rules.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.ExecuteFile | (denyRead ? FileSystemRights.ReadData : 0), AccessControlType.Deny));
        return rules.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
    }

    public void Write(string path, AppFileIdentity identity, string security)
    {
        using (var logon = WindowsIdentity.GetCurrent())
            if (!options.UsesDefaultDataDirectory || !logon.IsSystem) throw new InvalidOperationException("Appbestanden mogen alleen vanuit de geïnstalleerde Windows-service worden beheerd.");
        // The open handle, shared without delete, keeps the file from being renamed or replaced
        // until the new DACL is written by path.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (Identify(file) != identity) throw new IOException("Het appbestand is intussen vervangen.");
        new FileInfo(path).SetAccessControl(Rules(security));
    }

    private static FileSecurity Rules(string security)
    {
        var rules = new FileSecurity();
        rules.SetSecurityDescriptorSddlForm(security, AccessControlSections.Access);
        return rules;
    }

    private static AppFileIdentity Identify(FileStream file)
    {
        // BY_HANDLE_FILE_INFORMATION as 13 DWORDs: attributes, three FILETIMEs, volume serial,
        // size high and low, link count, file index high and low.
        var information = new uint[13];
        if (!GetFileInformationByHandle(file.SafeFileHandle, information)) throw new Win32Exception();
        // Directories, reparse points and files with several hard links are not plain app files.
        if ((information[0] & 0x410) != 0 || information[10] != 1) throw new IOException("Dit is geen gewoon programmabestand.");
        return new(Path.GetPathRoot(file.Name)!, information[7], (ulong)information[11] << 32 | information[12]);
    }
}
