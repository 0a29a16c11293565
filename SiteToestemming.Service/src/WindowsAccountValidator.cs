/*
 * Lists enabled local Windows user accounts through the Netapi32 user APIs, keeping only those
 * outside the built-in Administrators group. For each kept account it reports the SID, the name,
 * whether a profile is registered and whether the user's hive is present under HKEY_USERS.
 * ValidateStandardLocalUser runs the same administrator, profile and hive checks on one SID and
 * throws ArgumentException with a user-facing message at the first check that fails. Both paths
 * share GetLocalGroups and ContainsAdministratorsGroup, and native buffers are freed with
 * NetApiBufferFree in finally blocks.
 */
using System.Security.Principal;
using System.Runtime.InteropServices;
using SiteToestemming.Core;
using Microsoft.Win32;
using System.ComponentModel;

namespace SiteToestemming.Service;

public sealed class WindowsAccountValidator
{
    /// <summary>
    /// These match the Win32 values MAX_PREFERRED_LENGTH (the API allocates as much as needed),
    /// LG_INCLUDE_INDIRECT, NERR_Success, ERROR_MORE_DATA and FILTER_NORMAL_ACCOUNT.
    /// AccountDisabled is the UF_ACCOUNTDISABLE flag.
    /// </summary>
    private const int MaximumPreferredLength = -1, IncludeIndirect = 1, Success = 0, MoreData = 234, NormalAccountFilter = 2;
    private const uint AccountDisabled = 2;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private readonly struct LocalGroupUsersInfo0 { public readonly nint Name; }
    /// <summary>
    /// Field order must match USER_INFO_1, because entries are read at offset index *
    /// Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private readonly struct UserInfo1 { public readonly nint Name, Password; public readonly uint PasswordAge, Privilege; public readonly nint HomeDirectory, Comment; public readonly uint Flags; public readonly nint ScriptPath; }
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int NetUserEnum(string? serverName, int level, int filter, out nint buffer, int preferredMaximumLength, out uint entriesRead, out uint totalEntries, ref nuint resumeHandle);
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int NetUserGetLocalGroups(string? serverName, string userName, int level, int flags, out nint buffer, int preferredMaximumLength, out uint entriesRead, out uint totalEntries);
    [DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    public IReadOnlyList<WindowsAccountInfo> ListStandardLocalUsers()
    {
        var accounts = new List<WindowsAccountInfo>();
        // NetUserEnum updates this handle between calls, so the loop resumes where the previous
        // batch ended for as long as the result is MoreData.
        nuint resumeHandle = 0;
        int result;
        do
        {
            result = NetUserEnum(null, 1, NormalAccountFilter, out nint buffer, MaximumPreferredLength, out uint read, out _, ref resumeHandle);
            if (result is not (Success or MoreData)) throw new Win32Exception(result, "Windows-accounts konden niet worden gelezen.");
            try
            {
                int size = Marshal.SizeOf<UserInfo1>();
                for (int index = 0; index < read; index++)
                {
                    var user = Marshal.PtrToStructure<UserInfo1>(IntPtr.Add(buffer, index * size));
                    if ((user.Flags & AccountDisabled) != 0) continue;
                    string? userName = Marshal.PtrToStringUni(user.Name);
                    if (string.IsNullOrWhiteSpace(userName)) continue;
                    try
                    {
                        // With IncludeIndirect, membership in Administrators through a nested
                        // group also excludes the account. A Win32Exception from GetLocalGroups is
                        // not caught here and aborts the whole listing, but the finally block
                        // still frees the buffer.
                        if (ContainsAdministratorsGroup(GetLocalGroups(userName))) continue;
                        // The machine name qualifies the account, so the name resolves to the
                        // local user rather than a domain account with the same name.
                        string sid = ((SecurityIdentifier)new NTAccount(Environment.MachineName, userName).Translate(typeof(SecurityIdentifier))).Value;
                        using var profileKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}");
                        bool hasProfile = profileKey?.GetValue("ProfileImagePath") is string;
                        // A non-null key means the user's hive is present under HKEY_USERS.
                        using var userKey = Registry.Users.OpenSubKey(sid);
                        accounts.Add(new WindowsAccountInfo(sid, userName, hasProfile, userKey is not null));
                    }
                    catch (IdentityNotMappedException) { }
                }
            }
            finally { if (buffer != IntPtr.Zero) _ = NetApiBufferFree(buffer); }
        } while (result is MoreData);
        return accounts.OrderBy(account => account.UserName, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    public void ValidateStandardLocalUser(string sidValue)
    {
        // The S-1-5-21- prefix limits input to machine or domain account SIDs, and the length cap
        // is checked before the SID is parsed.
        if (!sidValue.StartsWith("S-1-5-21-", StringComparison.Ordinal) || sidValue.Length > 184) throw new ArgumentException("Kies een normaal lokaal Windows-account.");
        string userName = ((NTAccount)new SecurityIdentifier(sidValue).Translate(typeof(NTAccount))).Value;
        // Translate returns a qualified name such as PC\Kind, and the slice after the last
        // backslash gives Kind. Without a backslash, LastIndexOf returns -1 and the slice starts
        // at 0, keeping the whole name.
        if (ContainsAdministratorsGroup(GetLocalGroups(userName[(userName.LastIndexOf('\\') + 1)..]))) throw new ArgumentException("Kies het standaardaccount van je kind, niet een beheerder.");
        using var profileKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sidValue}");
        if (profileKey?.GetValue("ProfileImagePath") is not string) throw new ArgumentException("Meld eerst één keer aan op het account van je kind en probeer het daarna opnieuw.");
        // The key is opened only to test that it exists. A missing hive throws here.
        using var userKey = Registry.Users.OpenSubKey(sidValue) ?? throw new ArgumentException("Meld één keer aan op het kinderaccount en laat het account aangemeld tijdens de installatie.");
    }

    private static bool ContainsAdministratorsGroup(IEnumerable<string> groups)
    {
        // NetUserGetLocalGroups returns group names rather than SIDs, and the Administrators group
        // name differs between Windows languages. So the name is resolved from the well-known SID
        // on each call.
        var administrators = (NTAccount)new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount));
        string administratorsName = administrators.Value[(administrators.Value.LastIndexOf('\\') + 1)..];
        return groups.Contains(administratorsName, StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> GetLocalGroups(string username)
    {
        int result = NetUserGetLocalGroups(null, username, 0, IncludeIndirect, out nint buffer,
            MaximumPreferredLength, out uint entriesRead, out _);
        // Any status other than Success throws, so no partial group list is returned.
        if (result != Success) throw new Win32Exception(result, "Het Windows-account kon niet worden gecontroleerd.");
        try
        {
            var groups = new List<string>((int)entriesRead);
            int size = Marshal.SizeOf<LocalGroupUsersInfo0>();
            for (int index = 0; index < entriesRead; index++)
            {
                var group = Marshal.PtrToStructure<LocalGroupUsersInfo0>(IntPtr.Add(buffer, index * size));
                string? groupName = Marshal.PtrToStringUni(group.Name);
                if (!string.IsNullOrWhiteSpace(groupName)) groups.Add(groupName);
            }
            return groups;
        }
        finally { NetApiBufferFree(buffer); }
    }
}
